namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// Shape of a trial balance report: one row per account plus the summed debit and credit columns.
/// </summary>
public record TrialBalanceDto(IReadOnlyCollection<TrialBalanceRowDto> Rows, decimal TotalDebit, decimal TotalCredit);
public record TrialBalanceRowDto(string AccountCode, string AccountName, string AccountType, decimal DebitBalance, decimal CreditBalance);

public record AgingReportDto(
    string EntityName,
    decimal Current,
    decimal Days1To30,
    decimal Days31To60,
    decimal Days61To90,
    decimal Over90);

public record SalesReportRowDto(string Period, decimal SalesAmount, decimal Vat, int InvoicesCount);

/// <summary>
/// Summary of one company's cash movement; amounts come from the query handler, not computed here.
/// </summary>
public record CashFlowDto(decimal OpeningBalance, decimal TotalReceipts, decimal TotalPayments, decimal ClosingBalance);
