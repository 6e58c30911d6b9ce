namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// One ledger's amount for the period, placed under one of the direct or indirect income or expense
/// lists of the report.
/// </summary>
public record ProfitAndLossLineDto(
    Guid LedgerId,
    string LedgerName,
    Guid GroupId,
    decimal Amount);

/// <summary>
/// Opening and closing stock value of one stock group; when supplied, these back the report's
/// OpeningStock and ClosingStock figures.
/// </summary>
public record StockGroupValuationDto(
    Guid GroupId,
    string GroupName,
    decimal OpeningValue,
    decimal ClosingValue);

/// <summary>
/// Profit &amp; Loss account data for the period fromDate..toDate.
/// </summary>
public record ProfitAndLossDto(
    DateOnly FromDate,
    DateOnly ToDate,
    decimal  OpeningStock,

    IReadOnlyList<ProfitAndLossLineDto> DirectIncomes,
    decimal DirectIncomeTotal,

    IReadOnlyList<ProfitAndLossLineDto> DirectExpenses,
    decimal DirectExpenseTotal,

    decimal ClosingStock,
    decimal GrossProfit,

    IReadOnlyList<ProfitAndLossLineDto> IndirectIncomes,
    decimal IndirectIncomeTotal,

    IReadOnlyList<ProfitAndLossLineDto> IndirectExpenses,
    decimal IndirectExpenseTotal,

    decimal NetProfit,
    IReadOnlyList<StockGroupValuationDto>? StockGroups = null,
    bool   StockFromLedger = false);

/// <summary>
/// Describes how closing stock was determined so the UI can show the right basis.
/// </summary>
public record StockBasisDto(
    bool? Setting,           // null=auto, true=always ledger, false=always items
    bool  EffectiveUseLedger,// actual path used for this request
    bool  IsAuto);           // true when setting is null
