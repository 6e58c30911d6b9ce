namespace BranoRel.Application.Features.TallyImport.Dtos;

/// <summary>
/// Pre-import scan summary for a <c>Vouchers</c> XML file. Walks the voucher list for category
/// counts, date range and missing-master discovery so the UI can show the user what they're
/// about to import — including which ledgers / stock items the file references that don't
/// yet exist in their ERP — before they commit.
/// </summary>
public record TallyVouchersAnalysisDto(
    int TotalVouchers,
    DateOnly? EarliestDate,
    DateOnly? LatestDate,
    int EstimatedSeconds,
    IReadOnlyList<TallyVoucherCategorySummaryDto> CategorySummaries,
    int UniquePartyCount,
    int UniqueLedgerCount,
    int UniqueStockItemCount,
    int MissingLedgersCount,
    IReadOnlyList<string> MissingLedgerNames,
    int MissingStockItemsCount,
    IReadOnlyList<string> MissingStockItemNames,
    IReadOnlyList<TallyMonthlyTimelineDto> MonthlyTimeline);
