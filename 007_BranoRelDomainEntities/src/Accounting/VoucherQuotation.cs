using BranoRel.Domain.Common;

namespace BranoRel.Domain.Entities.Accounting;

/// <summary>
/// Named constants for the Quotation/Proforma concept: the document titles and print
/// modes stored on <see cref="VoucherQuotation"/>.
/// </summary>
public static class QuotationDefaults
{
    public const string Quotation = "Quotation";
    public const string Proforma = "Proforma Invoice";

    public const string ItemWise = "ItemWise";
    public const string SubtotalOnly = "SubtotalOnly";

    /// <summary>Anything other than "Proforma Invoice" (case-insensitive, trimmed) —
    /// including null/empty — is a plain Quotation.</summary>
    public static string NormaliseTitle(string? title) =>
        string.Equals(title?.Trim(), Proforma, StringComparison.OrdinalIgnoreCase)
            ? Proforma
            : Quotation;

    /// <summary>Only "SubtotalOnly" (case-insensitive, trimmed) deviates from the
    /// default "ItemWise".</summary>
    public static string NormalisePrintMode(string? mode) =>
        string.Equals(mode?.Trim(), SubtotalOnly, StringComparison.OrdinalIgnoreCase)
            ? SubtotalOnly
            : ItemWise;
}

/// <summary>
/// Quotation-only metadata attached to a voucher. Holds the global margin %, validity
/// date, Proforma-vs-plain-Quotation title, print mode, T&amp;C, bank details, subject,
/// greeting, hidden columns, and a JSON snapshot of per-item lines.
/// </summary>
public class VoucherQuotation : BaseAuditableEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }
    public Guid VoucherId { get; private set; }

    public decimal GlobalMarginPercent { get; private set; }
    public DateOnly? ValidUntil { get; private set; }
    public string DocumentTitle { get; private set; } = QuotationDefaults.Quotation;
    public string PrintMode { get; private set; } = QuotationDefaults.ItemWise;
    public string? TermsAndConditions { get; private set; }
    public string? BankDetails { get; private set; }
    public string? Subject { get; private set; }
    public string? Greeting { get; private set; }
    public string? HiddenColumnsJson { get; private set; }
    /// <summary>
    /// Defaults to an empty JSON array, and Update restores that value for blank input, so this is
    /// never null.
    /// </summary>
    public string LinesJson { get; private set; } = "[]";

    private VoucherQuotation() { } // EF Core

    public VoucherQuotation(Guid companyId, Guid voucherId)
    {
        if (companyId == Guid.Empty) throw new ArgumentException("Company is required.", nameof(companyId));
        if (voucherId == Guid.Empty) throw new ArgumentException("Voucher is required.", nameof(voucherId));
        CompanyId = companyId;
        VoucherId = voucherId;
    }

    /// <summary>
    /// This is a full replacement. Omitted optional text and blank text both become null, except
    /// LinesJson, which becomes "[]".
    /// </summary>
    public void Update(
        decimal globalMarginPercent,
        DateOnly? validUntil,
        string? documentTitle,
        string? printMode,
        string? termsAndConditions,
        string? bankDetails,
        string? hiddenColumnsJson,
        string? linesJson,
        string? subject = null,
        string? greeting = null)
    {
        // Stored without a range check, so negative margins or values above 100 are kept as given.
        GlobalMarginPercent = globalMarginPercent;
        ValidUntil = validUntil;
        // The title and print mode are always one of the fixed constants. For example, " proforma
        // invoice " becomes "Proforma Invoice", and "Estimate" becomes "Quotation".
        DocumentTitle = QuotationDefaults.NormaliseTitle(documentTitle);
        PrintMode = QuotationDefaults.NormalisePrintMode(printMode);
        TermsAndConditions = string.IsNullOrWhiteSpace(termsAndConditions) ? null : termsAndConditions.Trim();
        BankDetails = string.IsNullOrWhiteSpace(bankDetails) ? null : bankDetails.Trim();
        Subject = string.IsNullOrWhiteSpace(subject) ? null : subject.Trim();
        Greeting = string.IsNullOrWhiteSpace(greeting) ? null : greeting.Trim();
        // The JSON strings are not trimmed or parsed. Only all-blank input is replaced.
        HiddenColumnsJson = string.IsNullOrWhiteSpace(hiddenColumnsJson) ? null : hiddenColumnsJson;
        LinesJson = string.IsNullOrWhiteSpace(linesJson) ? "[]" : linesJson;
    }
}
