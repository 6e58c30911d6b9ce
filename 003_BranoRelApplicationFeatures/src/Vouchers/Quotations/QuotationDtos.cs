namespace BranoRel.Application.Features.Vouchers.Quotations;

/// <summary>Global quotation defaults.</summary>
public record QuotationSettingsDto(int DefaultValidityDays, string? DefaultSubject, string? DefaultGreeting, Guid? DefaultBankLedgerId);
/// <summary>
/// Same four fields as QuotationSettingsDto, so a saved request maps one to one onto the defaults
/// that are read back.
/// </summary>
public record SaveQuotationSettingsRequest(int DefaultValidityDays, string? DefaultSubject, string? DefaultGreeting, Guid? DefaultBankLedgerId);

/// <summary>A reusable terms text template.</summary>
public record QuotationTermTemplateDto(Guid Id, string Title, string Body, bool IsDefault);
/// <summary>
/// Carries no Id, so the template being created or updated is identified outside this request.
/// </summary>
public record SaveQuotationTermTemplateRequest(string Title, string Body, bool IsDefault);

/// <summary>
/// One item line of a quotation. Snapshots describe what was shown to the customer
/// and must not change even when the item master changes later.
/// </summary>
public record QuotationLineSnapshot(
    Guid StockItemId,
    decimal Quantity,
    decimal DpPrice,
    decimal OriginalDpPrice,
    decimal? MarginPercent,
    decimal Rate,
    decimal Amount,
    string? ItemName = null,
    string? UnitSymbol = null,
    string? HsnCode = null,
    decimal? GstRatePercent = null);
