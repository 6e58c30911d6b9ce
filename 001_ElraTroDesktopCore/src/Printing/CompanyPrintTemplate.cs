namespace ElraTro.Desktop.Core.Printing;

/// <summary>
/// A per-company print configuration: paper size, font sizes, header/footer and
/// section visibility.
/// </summary>
public sealed record CompanyPrintTemplate(
    Guid Id, string Name, string ConfigJson,
    bool IsDefaultForSales, bool IsDefaultForPurchase, bool IsDefaultForPos,
    bool IsDefaultForReceipt = false, bool IsDefaultForPayment = false, bool IsDefaultForOther = false,
    IReadOnlyList<string>? DefaultForDocuments = null)
{
    /// <summary>
    /// A null list matches nothing. Matching ignores case.
    /// </summary>
    public bool Holds(string document)
        => (DefaultForDocuments ?? Array.Empty<string>()).Contains(document, StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// The per-document default flags: the six fixed <c>IsDefaultFor*</c> flags plus
/// an open list of further document codes.
/// </summary>
public sealed record PrintDefaultFlags(
    bool Sales, bool Purchase, bool Pos, bool Receipt, bool Payment, bool Other,
    IReadOnlyList<string>? Documents = null)
{
    /// <summary>
    /// Documents stays null here, so Body leaves out the documents member for these flags.
    /// </summary>
    public static PrintDefaultFlags Of(CompanyPrintTemplate t)
        => new(t.IsDefaultForSales, t.IsDefaultForPurchase, t.IsDefaultForPos,
               t.IsDefaultForReceipt, t.IsDefaultForPayment, t.IsDefaultForOther);

    /// <summary>
    /// The flags of <paramref name="template"/> with <paramref name="document"/> added to
    /// or removed from the <c>documents</c> list.
    /// </summary>
    public static PrintDefaultFlags WithDocument(CompanyPrintTemplate t, string document, bool on)
    {
        // Drops every case-insensitive match first, so turning a code on never adds a duplicate.
        // Turning it off removes all spellings of that code.
        var docs = (t.DefaultForDocuments ?? Array.Empty<string>())
            .Where(d => !d.Equals(document, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // The code is added back with its given casing, at the end of the list.
        if (on) docs.Add(document);
        return Of(t) with { Documents = docs };
    }

    public static PrintDefaultFlags Only(string kind) => new PrintDefaultFlags(false, false, false, false, false, false).With(kind, true);

    /// <summary>
    /// Any unknown kind, including "sales", sets Sales. Matching is case-sensitive, so "POS" sets
    /// Sales too.
    /// </summary>
    public PrintDefaultFlags With(string kind, bool on) => kind switch
    {
        "pos" => this with { Pos = on },
        "purchase" => this with { Purchase = on },
        "receipt" => this with { Receipt = on },
        "payment" => this with { Payment = on },
        "other" => this with { Other = on },
        _ => this with { Sales = on },
    };

    /// <summary>
    /// The flag members as a request body. The <c>documents</c> member is only
    /// included when a document list is present.
    /// </summary>
    public object Body => Documents is { } docs
        ? new { sales = Sales, purchase = Purchase, pos = Pos, receipt = Receipt, payment = Payment, other = Other, documents = docs }
        : new { sales = Sales, purchase = Purchase, pos = Pos, receipt = Receipt, payment = Payment, other = Other };

    /// <summary>
    /// Records compare Documents by reference by default, so this compares the lists item by item
    /// instead. A null list and an empty list still differ, because Body sends the documents member
    /// only when the list is present.
    /// </summary>
    public bool Equals(PrintDefaultFlags? other)
        => other is not null
           && Sales == other.Sales && Purchase == other.Purchase && Pos == other.Pos
           && Receipt == other.Receipt && Payment == other.Payment && Other == other.Other
           && (Documents ?? Array.Empty<string>()).SequenceEqual(other.Documents ?? Array.Empty<string>())
           && (Documents == null) == (other.Documents == null);

    /// <summary>
    /// Hashes only the list count, so two flag sets that are equal under Equals always get the same
    /// hash. Lists with different items but the same count may collide.
    /// </summary>
    public override int GetHashCode()
        => HashCode.Combine(Sales, Purchase, Pos, Receipt, Payment, Other, Documents?.Count);
}

/// <summary>
/// Per-company name/address/UPI override the print engine merges into the
/// template at print time, without wiping its paper/font/layout settings.
/// </summary>
public sealed record CompanyPrintOverrides(
    string? Name,
    string? Address,
    string? UpiId,
    string? UpiPayeeName,
    string? LogoDataUrl,
    Guid? BankLedgerId);
