namespace BranoRel.Application.Features.GroupCompanies;

/// <summary>
/// Trial balance for the consolidated account: the trial-balance lines, plus one debit and one
/// credit amount per constituent company and the grand totals.
/// </summary>
public record GroupTrialBalanceDto(
    GroupReportHeaderDto Header,
    IReadOnlyList<GroupTrialBalanceLineDto> Lines,
    IReadOnlyList<decimal> CompanyDebits,
    IReadOnlyList<decimal> CompanyCredits,
    decimal TotalDebit,
    decimal TotalCredit);

/// <summary>
/// Sales / purchase totals for one period — one amount per constituent company.
/// </summary>
public record GroupSalesPurchaseMonthDto(
    string MonthLabel,
    int Year,
    int Month,
    IReadOnlyList<decimal> Sales,
    IReadOnlyList<decimal> Purchases,
    decimal TotalSales,
    decimal TotalPurchases);

/// <summary>
/// Whole-period totals for the group: Months holds one entry per period, and CompanySales and
/// CompanyPurchases hold one amount per constituent company, in the same company order as each
/// month's Sales and Purchases lists, so index i refers to the same company throughout.
/// </summary>
public record GroupSalesPurchaseDto(
    GroupReportHeaderDto Header,
    IReadOnlyList<GroupSalesPurchaseMonthDto> Months,
    IReadOnlyList<decimal> CompanySales,
    IReadOnlyList<decimal> CompanyPurchases,
    decimal TotalSales,
    decimal TotalPurchases);

/// <summary>
/// One ageing bucket — per-company receivable and payable amounts for every constituent
/// company.
/// </summary>
public record GroupOutstandingAgeBucketDto(
    string Label,
    IReadOnlyList<decimal> Receivable,
    IReadOnlyList<decimal> Payable,
    decimal TotalReceivable,
    decimal TotalPayable);
