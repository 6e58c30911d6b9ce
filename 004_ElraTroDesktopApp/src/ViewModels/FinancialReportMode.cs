namespace ElraTro.Desktop.App.ViewModels;

/// <summary>Which statement the financial statement screen shows.</summary>
public enum FinancialReportMode
{
    TrialBalance,
    ProfitAndLoss,
    BalanceSheet
}
