namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// One row of <c>accounting.StockLedgerValuationHistory</c>, projected for the GET response.
/// </summary>
public record StockValuationHistoryEntryDto(
    Guid Id,
    Guid LedgerId,
    string LedgerName,
    DateOnly AsOfDate,
    decimal Value,
    string Narration,
    DateOnly? EffectiveUntilDate,
    DateTimeOffset CreatedAtUtc);

/// <summary>
/// Combined response shape for the stock valuation history screen.
/// </summary>
public record StockValuationHistoryDto(
    Guid CompanyId,
    bool EffectiveUseLedger,
    bool? CompanySetting,
    IReadOnlyList<StockLedgerSummaryDto> StockLedgers,
    IReadOnlyList<StockValuationHistoryEntryDto> Entries);
