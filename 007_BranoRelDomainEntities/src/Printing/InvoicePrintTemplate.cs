/*
 * Holds a company's named print template with a JSON layout and two separate kinds of default
 * marking. The first kind is six boolean flags, set in two groups of three. The second kind is a
 * comma-joined list of document types limited to OwnDocuments. ParseDocuments is the one filter
 * used both when the list is written and when it is read. As a result, only names found in
 * OwnDocuments are ever stored or returned.
 */
using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Printing;

/// <summary>
/// Company-scoped invoice / document print template. ConfigJson contains the template layout.
/// </summary>
public class InvoicePrintTemplate : BaseAuditableEntity, ICompanyScoped
{
    /// <summary>Document types this company defines its own default print layout for (segregated per company).</summary>
    public static readonly IReadOnlyList<string> OwnDocuments =
    [
        "Sales Order", "Quotation", "Delivery Note", "Credit Note", "Debit Note"
    ];

    public Guid CompanyId { get; private set; }
    public string Name { get; private set; }
    public string ConfigJson { get; private set; }
    public bool IsDefaultForSales { get; private set; }
    public bool IsDefaultForPurchase { get; private set; }
    public bool IsDefaultForPos { get; private set; }
    public bool IsDefaultForReceipt { get; private set; }
    public bool IsDefaultForPayment { get; private set; }
    public bool IsDefaultForOther { get; private set; }

    /// <summary>Comma-separated document types this template is the company-wide PRIMARY print layout for.</summary>
    public string? DefaultForDocuments { get; private set; }

    /// <summary>
    /// Reads the stored string back through the same filter used when writing it.
    /// </summary>
    public IReadOnlyList<string> DefaultDocuments() => ParseDocuments(DefaultForDocuments);

    public static IReadOnlyList<string> ParseDocuments(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return Array.Empty<string>();
        var parts = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // The output follows OwnDocuments' order and casing, not the input's, because the loop
        // runs over OwnDocuments. For example, " quotation ,Sales Order,Invoice,Quotation" gives
        // ["Sales Order", "Quotation"]. Unknown names are dropped and repeated names collapse to
        // one entry.
        return OwnDocuments.Where(d => parts.Contains(d, StringComparer.OrdinalIgnoreCase)).ToList();
    }

    public void SetDefaultDocuments(IEnumerable<string>? documents)
    {
        // Joins the input and re-parses it, so writes follow the same rules as reads. Null input,
        // or input with no recognised names, stores null.
        var clean = ParseDocuments(documents == null ? null : string.Join(",", documents));
        DefaultForDocuments = clean.Count == 0 ? null : string.Join(",", clean);
    }

    private InvoicePrintTemplate()
    {
    }

    public InvoicePrintTemplate(Guid companyId, string name, string configJson)
    {
        CompanyId = Guard.AgainstEmpty(companyId, nameof(companyId));
        Name = Guard.AgainstNullOrWhiteSpace(name, nameof(name));
        ConfigJson = Guard.AgainstNullOrWhiteSpace(configJson, nameof(configJson));
    }

    public void Update(string name, string configJson)
    {
        Name = Guard.AgainstNullOrWhiteSpace(name, nameof(name));
        ConfigJson = Guard.AgainstNullOrWhiteSpace(configJson, nameof(configJson));
    }

    /// <summary>
    /// Sets only the sales, purchase and POS group and leaves the voucher flags unchanged. No
    /// exclusivity across templates is enforced here.
    /// </summary>
    public void SetDefaultFlags(bool sales, bool purchase, bool pos)
    {
        IsDefaultForSales = sales;
        IsDefaultForPurchase = purchase;
        IsDefaultForPos = pos;
    }

    public void SetVoucherDefaultFlags(bool receipt, bool payment, bool other)
    {
        IsDefaultForReceipt = receipt;
        IsDefaultForPayment = payment;
        IsDefaultForOther = other;
    }
}
