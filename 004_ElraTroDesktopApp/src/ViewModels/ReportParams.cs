namespace ElraTro.Desktop.App.ViewModels;

/// <summary>Which dates a report asks for.</summary>
public enum ReportParams
{
    None,
    Period,
    OptionalPeriod,
    RequiredPeriod,
    AsOf
}

/// <summary>Which lookup the report's filter bar offers.</summary>
public enum ReportPicker
{
    None,
    AccountGroup,
    ItemGroup,
    AccountAndItemGroup
}

/// <summary>Which screen renders a report; Generic is the generic report screen.</summary>
public enum ReportScreen
{
    Generic,
    TrialBalance,
    ProfitAndLoss,
    BalanceSheet,
    OutstandingReceivables,
    OutstandingPayables,
    VoucherRegister,
    LedgerStatement,
    StockMovement,
    StockQuery,
    BusinessMonitor,
    Compliance,
    BomMaster,
    DayBook,
    PendingSalesOrders,
    MyProposals,
    TargetDashboard,
    TradingPl
}
