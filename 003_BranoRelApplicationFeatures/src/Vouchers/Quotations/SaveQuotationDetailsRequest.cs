namespace BranoRel.Application.Features.Vouchers.Quotations;

/// <summary>
/// Payload posted by the Quotation Details modal when the user clicks OK.
/// Holds the modal field values + the per-line rows to persist.
/// </summary>
public record SaveQuotationDetailsRequest(
    decimal GlobalMarginPercent,
    DateOnly? ValidUntil,
    string? DocumentTitle,
    string? PrintMode,
    string? TermsAndConditions,
    string? BankDetails,
    // Keys of the optional text blocks the user wants to suppress on the
    // printed document — e.g. "bank", "terms", "addendum".
    IReadOnlyList<string> HiddenColumns,
    IReadOnlyList<QuotationLineInput> Lines,
    // Optional quotation email fields.
    string? Subject = null,
    string? Greeting = null);
