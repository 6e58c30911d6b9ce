namespace ElraTro.Desktop.Core.Reports;

/// <summary>
/// Role of a <see cref="TradingPlRow"/>. <see cref="TradingPlStatement"/> builds Stock, Head,
/// Group, Leaf, Result and Ratio rows; the screen also knows the other kinds.
/// </summary>
public enum TradingPlRowKind
{
    Stock,
    /// <summary>A section head (one of <see cref="TradingPlStatement.HeadIds"/>).</summary>
    Head,
    Group,
    /// <summary>A ledger row.</summary>
    Leaf,
    /// <summary>Gross or net profit.</summary>
    Result,
    /// <summary>A margin, in percent.</summary>
    Ratio,
    Section,
    Account,
    Movement,
    GrossProfit,
    CashflowSummary,
    Grand,
    Total,
    Equation,
    Product,
    Closing,
    Leftover,

    Percent = Ratio,
    Ledger = Leaf,
}
