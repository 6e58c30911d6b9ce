namespace ElraTro.Desktop.Core.Reports;

/// <summary>One row of the trading &amp; P&amp;L grid, shared by all period (or multi-column)
/// columns. <paramref name="Values"/> holds one value per column.</summary>
public sealed record TradingPlRow(
    string Key, string Label, TradingPlRowKind Kind, int Level,
    decimal?[] Values, Guid? LedgerId = null, Guid? GroupId = null,
    bool CanExpand = false, bool IsExpanded = false);
