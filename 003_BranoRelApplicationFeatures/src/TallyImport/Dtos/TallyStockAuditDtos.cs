namespace BranoRel.Application.Features.TallyImport.Dtos;

/// <summary>
/// Opening-stock reconciliation between ERP and an uploaded Tally "Stock Summary" export. Kept
/// separate from <see cref="TallyReconciliationDto"/> (the data-integrity check) — this one is
/// purely an opening-balance comparison, not a data-integrity check.
/// </summary>
public record TallyStockAuditDto(
    DateOnly AsOfDate,
    bool Reliable,                          // false = no Tally summaries imported yet → no comparison possible
    int TallyItems,
    int ErpItems,
    int Mismatched,                         // any difference in either quantity or value
    int QuantityMismatched,
    int ValueMismatched,
    decimal TallyTotalValue,
    decimal ErpTotalValue,                  // before any override
    decimal ErpTotalValueAfter,             // = TallyTotalValue once an override has been applied
    bool OverrideApplied,
    string Note,                            // why the comparison was/wasn't possible (import targets, or a summary reconstructed from live transactions)
    List<TallyStockMismatchDto> Items);

/// <summary>One Stock Summary upload's contents, for the manual-snapshot override picker.</summary>
public record TallyStockSummaryImportedDataDto(
    DateOnly AsOfDate,
    string FileName,
    string Month,                           // "YYYY-MM"
    string ImportTarget,                    // OpeningStock | YearEndStock | ClosingStock
    int PeriodYear,
    int PeriodMonth,                        // 0 = not monthly
    decimal ItemClosing,
    decimal ClosingBalance);

/// <summary>One imported Stock Summary's full line-by-line contents, for closing-stock reconciliation's Other-source comparison.</summary>
public record TallyStockSummaryFullDto(
    DateOnly AsOfDate,
    string FileName,
    string Month,
    string ImportTarget,                    // OpeningStock | YearEndStock | ClosingStock
    int PeriodYear,
    int PeriodMonth,
    List<TallyStockAuditItemDto> Items);
