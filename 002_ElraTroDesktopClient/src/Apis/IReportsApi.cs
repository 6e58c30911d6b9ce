/*
 * Declares the asynchronous report queries the desktop client can issue for one company. Each
 * query takes companyId as its first argument and completes with a report DTO from the BranoRel
 * application layer. Period reports such as profit and loss, stock movement, GST and HSN summaries
 * require both DateOnly bounds. Point-in-time reports take an optional asOfDate or an optional
 * range that callers may leave null. Every method accepts a CancellationToken, and in all but one
 * it is the last parameter.
 */
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Enums;

namespace ElraTro.Desktop.Client.Apis;

public interface IReportsApi
{
    /// <summary>
    /// Both dates are optional and independent, so a caller can pass only asOfDate, only fromDate,
    /// both, or neither.
    /// </summary>
    Task<TrialBalanceDto> GetTrialBalanceAsync(Guid companyId, DateOnly? asOfDate = null, DateOnly? fromDate = null, CancellationToken ct = default);
    Task<TradingPlGroupCostDto> GetTradingPlGroupCostAsync(Guid companyId, CancellationToken ct = default);
    Task<ProfitAndLossDto> GetProfitAndLossAsync(Guid companyId, DateOnly fromDate, DateOnly toDate, CancellationToken ct = default);
    Task<BalanceSheetDto> GetBalanceSheetAsync(Guid companyId, DateOnly? asOfDate = null, CancellationToken ct = default);
    Task<StockMovementDto> GetStockMovementAsync(Guid companyId, DateOnly fromDate, DateOnly toDate, CancellationToken ct = default);
    /// <summary>
    /// stockCategoryId comes after the token, so a positional caller must supply ct before reaching
    /// it; passing it by name avoids that. All three filter ids are optional.
    /// </summary>
    Task<MovementAnalysisDto> GetMovementAnalysisAsync(Guid companyId, DateOnly fromDate, DateOnly toDate, Guid? stockItemId = null, Guid? stockGroupId = null, CancellationToken ct = default, Guid? stockCategoryId = null);
    /// <summary>
    /// ledgerId and accountGroupId are nullable but have no defaults, so every call must pass both
    /// explicitly, even when one of them is null.
    /// </summary>
    Task<AccountMovementAnalysisDto> GetAccountMovementAnalysisAsync(Guid companyId, DateOnly fromDate, DateOnly toDate, Guid? ledgerId, Guid? accountGroupId, CancellationToken ct = default);
    Task<StockAgeingDto> GetStockAgeingAsync(Guid companyId, DateOnly? asOfDate = null, CancellationToken ct = default);
    Task<LedgerStatementDto> GetLedgerStatementAsync(Guid companyId, Guid ledgerId, DateOnly fromDate, DateOnly toDate, bool includeGrossProfit = false, CancellationToken ct = default);
    Task<VoucherRegisterDto> GetVoucherRegisterAsync(Guid companyId, VoucherCategory category, DateOnly fromDate, DateOnly toDate, bool includeProfitability = false, CancellationToken ct = default);
    /// <summary>
    /// method selects an UnreferencedSettlementMethod and defaults to Fifo when omitted.
    /// </summary>
    Task<OutstandingBillsDto> GetOutstandingBillsAsync(Guid companyId, DateOnly? asOfDate = null, UnreferencedSettlementMethod method = UnreferencedSettlementMethod.Fifo, CancellationToken ct = default);
    Task<AccountGroupAgeingDto> GetAccountGroupAgeingAsync(Guid companyId, Guid rootAccountGroupId, DateOnly? asOfDate = null, CancellationToken ct = default);
    Task<CashBankSummaryDto> GetCashBankSummaryAsync(Guid companyId, DateOnly? asOfDate = null, CancellationToken ct = default);
    /// <summary>
    /// top defaults to 10, and the signature places no range limit on it.
    /// </summary>
    Task<DetailedDashboardSummaryDto> GetDetailedDashboardAsync(Guid companyId, DateOnly? asOfDate = null, int top = 10, CancellationToken ct = default);
    Task<BusinessFlashDto> GetBusinessFlashAsync(Guid companyId, DateOnly? fromDate = null, DateOnly? toDate = null, CancellationToken ct = default);
    Task<GroupVouchersDto> GetGroupVouchersAsync(Guid companyId, Guid groupId, DateOnly fromDate, DateOnly toDate, CancellationToken ct = default);
    Task<NegativeLedgersDto> GetNegativeLedgersAsync(Guid companyId, DateOnly? asOfDate = null, CancellationToken ct = default);
    Task<RatioAnalysisDto> GetRatioAnalysisAsync(Guid companyId, DateOnly? fromDate = null, DateOnly? asOfDate = null, CancellationToken ct = default);
    Task<StatisticsDto> GetStatisticsAsync(Guid companyId, DateOnly? fromDate = null, DateOnly? toDate = null, CancellationToken ct = default);
    Task<CashDaybookDto> GetCashDaybookAsync(Guid companyId, DateOnly? date = null, CancellationToken ct = default);
    Task<GstSummaryDto> GetGstSummaryAsync(Guid companyId, DateOnly fromDate, DateOnly toDate, CancellationToken ct = default);
    Task<HsnSummaryDto> GetHsnSummaryAsync(Guid companyId, DateOnly fromDate, DateOnly toDate, CancellationToken ct = default);
    Task<TopCustomersDto> GetTopCustomersAsync(Guid companyId, DateOnly? fromDate = null, DateOnly? toDate = null, int limit = 10, CancellationToken ct = default);
    Task<ProfitFundMovementDto> GetProfitFundMovementAsync(Guid companyId, DateOnly? fromDate = null, DateOnly? toDate = null, CancellationToken ct = default);
    Task<LoanDetailsReportDto> GetLoanDetailsAsync(Guid companyId, DateOnly? fromDate = null, DateOnly? toDate = null, Guid? accountGroupId = null, Guid? ledgerId = null, CancellationToken ct = default);
    /// <summary>
    /// useStockLedger is a nullable bool, so null is a third state distinct from false and is left
    /// to the implementation to interpret.
    /// </summary>
    Task<GpPlReportDto> GetGpPlReportAsync(Guid companyId, DateOnly? fromDate = null, DateOnly? toDate = null, bool? useStockLedger = null, CancellationToken ct = default);
}
