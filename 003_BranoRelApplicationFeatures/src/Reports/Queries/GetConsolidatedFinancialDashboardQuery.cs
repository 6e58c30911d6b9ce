/*
 * Holds the immutable result shapes for a consolidated financial report: the company-level record
 * carries network totals and the period, and nests a read-only list of per-branch rows.
 */
namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Per-branch row; a null LastSyncTimeUtc lets a branch appear without any recorded sync time.
/// </summary>
public record ConsolidatedBranchFinancialDto(
    Guid BranchId,
    string BranchCode,
    string BranchName,
    DateTimeOffset? LastSyncTimeUtc,
    string SyncFreshness,
    bool IsStale,
    decimal TotalSales,
    decimal TotalPurchases,
    decimal Receivables,
    decimal Payables,
    decimal CashAndBankBalance,
    decimal OutputGst,
    decimal InputGstItc,
    int VoucherCount);

/// <summary>
/// FilteredBranchId and FreshnessWarning are nullable, so a report can be built without a branch
/// filter or a warning.
/// </summary>
public record ConsolidatedFinancialReportDto(
    Guid CompanyId,
    DateOnly FromDate,
    DateOnly ToDate,
    Guid? FilteredBranchId,
    bool IsConsolidationComplete,
    string? FreshnessWarning,
    decimal TotalNetworkSales,
    decimal TotalNetworkPurchases,
    decimal TotalNetworkGrossMargin,
    decimal TotalNetworkReceivables,
    decimal TotalNetworkPayables,
    decimal TotalNetworkCashBank,
    decimal TotalNetworkOutputGst,
    decimal TotalNetworkInputGstItc,
    decimal NetGstPayable,
    int TotalVouchersAcrossNetwork,
    IReadOnlyList<ConsolidatedBranchFinancialDto> BranchSummaries);
