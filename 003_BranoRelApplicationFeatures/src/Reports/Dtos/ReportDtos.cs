/*
 * Immutable records carrying report output: trial balance rows per account, receivable or payable
 * aging amounts, and sales totals per period.
 */
namespace BranoRel.Application.Features.Reports.Dtos;

public record TrialBalanceRowDto(string AccountCode, string AccountName, string AccountType, decimal DebitBalance, decimal CreditBalance);

/// <summary>
/// One row per entity, with its amounts split across five age buckets.
/// </summary>
public record AgingReportDto(
    string EntityName,
    decimal Current,
    decimal Days1To30,
    decimal Days31To60,
    decimal Days61To90,
    decimal Over90);

public record SalesReportRowDto(string Period, decimal SalesAmount, decimal Vat, int InvoicesCount);
