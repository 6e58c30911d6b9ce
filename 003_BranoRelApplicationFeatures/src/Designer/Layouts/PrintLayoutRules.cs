using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Features.Designer.Layouts;

public static class PrintLayoutRules
{
    // The voucher categories that can carry a default design.
    public static readonly string[] DocumentCategories =
    {
        "Sales", "PosInvoice", "Purchase", "CreditNote", "DebitNote",
        "Quotation", "SalesOrder", "PurchaseOrder", "DeliveryNote", "ReceiptNote",
        "Receipt", "Payment", "Contra", "Journal"
    };

    public const string LabelDefault = "BarcodeLabel";

    // Categories with a design of their own: they never fall back to another category.
    private static readonly string[] OwnDocumentCategories =
    {
        "Sales", "PosInvoice",
        "Purchase", "SalesOrder",
        "Quotation", "DeliveryNote",
        "CreditNote", "DebitNote",
        "Receipt", "Payment",
        "Journal"
    };

    // The design a category falls back to when it has no default of its own: an order or a
    // goods receipt prints as the Purchase voucher, and any other voucher category that has
    // no design of its own takes the Journal design.
    public static string? FallbackCategory(string category)
    {
        // Trimmed before comparing, so " PurchaseOrder " still maps to Purchase; a null category
        // throws here.
        var key = category.Trim();
        if (key.Equals("PurchaseOrder", StringComparison.OrdinalIgnoreCase)
            || key.Equals("ReceiptNote", StringComparison.OrdinalIgnoreCase))
        {
            return "Purchase";
        }

        // Own categories and the label kind get no fallback; a name that parses as VoucherCategory
        // falls back to Journal, anything else to null.
        return OwnDocumentCategories.Contains(key, StringComparer.OrdinalIgnoreCase)
            || key.Equals(LabelDefault, StringComparison.OrdinalIgnoreCase) ? null
            : Enum.TryParse<BranoRel.Domain.Enums.VoucherCategory>(key, ignoreCase: true, out _) ? "Journal"
            : null;
    }

    /// <summary>
    /// Exact, case-sensitive match, so pass a kind already normalised by NormaliseKind.
    /// </summary>
    public static IReadOnlyList<string> ChoicesFor(string kind) =>
        kind == LabelDefault ? new[] { LabelDefault } : DocumentCategories;

    public static string NormaliseKind(string kind)
    {
        // Returns the canonical spelling from PrintLayoutKinds.All, so "document " comes back in
        // its stored casing; null or blank input fails the match and throws.
        var k = PrintLayoutKinds.All.FirstOrDefault(v => v.Equals(kind?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (k is null)
        {
            throw new ValidationAppException(
                new Dictionary<string, string[]> { ["Kind"] = new[] { "Kind must be Document or BarcodeLabel." } });
        }
        return k;
    }

    // Reject oversized, unparseable or invalid layouts up front.
    public static PrintLayoutDefinition CheckedLayout(string json, string kind)
    {
        // Compares string length in characters, not bytes, against the 6 MB limit that includes
        // embedded pictures.
        if (json.Length > 6_000_000)
        {
            throw new ValidationAppException(new Dictionary<string, string[]>
            {
                ["LayoutJson"] = new[] { "The layout is too large (pictures included, 6 MB at most)." }
            });
        }
        PrintLayoutDefinition layout;
        try
        {
            layout = PrintLayoutDefinition.Parse(json);
        }
        catch (PrintLayoutException ex)
        {
            // Parse errors are reported under LayoutJson like rule errors, so callers see one
            // validation shape.
            throw new ValidationAppException(
                new Dictionary<string, string[]> { ["LayoutJson"] = new[] { ex.Message } });
        }

        var errors = PrintLayoutRenderer.Validate(layout, kind);
        if (errors.Count > 0)
        {
            throw new ValidationAppException(
                new Dictionary<string, string[]> { ["LayoutJson"] = errors.Take(25).ToArray() });
        }
        return layout;
    }

    /// <summary>
    /// Falls back to the creation time when the layout was never modified.
    /// </summary>
    public static PrintLayoutSummaryDto Summary(BranoRel.Domain.Entities.Printing.PrintLayout l) => new(
        l.Id, l.Name, l.Kind, l.DefaultCategories(), l.IsActive, l.LastModifiedAtUtc ?? l.CreatedAtUtc);

    public static PrintLayoutDto Full(BranoRel.Domain.Entities.Printing.PrintLayout l) => new(
        l.Id, l.Name, l.Kind, l.DefaultCategories(), l.IsActive, l.LayoutJson, l.LastModifiedAtUtc ?? l.CreatedAtUtc);
}
