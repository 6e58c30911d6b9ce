namespace ElraTro.Desktop.Core.Reports;

/// <summary>One Trading/P&amp;L account line (a ledger) with its amount.</summary>
public sealed record PlLine(Guid LedgerId, string LedgerName, Guid GroupId, decimal Amount);

/// <summary>The controlling figures of the trading and profit &amp; loss account.</summary>
public sealed record PlFigures(
    decimal OpeningStock, decimal ClosingStock,
    IReadOnlyList<PlLine> DirectIncomes, decimal DirectIncomeTotal,
    IReadOnlyList<PlLine> DirectExpenses, decimal DirectExpenseTotal,
    IReadOnlyList<PlLine> IndirectIncomes, decimal IndirectIncomeTotal,
    IReadOnlyList<PlLine> IndirectExpenses, decimal IndirectExpenseTotal,
    decimal GrossProfit, decimal NetProfit);
