/*
 * Records turn dashboard figures into the strings, hex colors and font weights that grid templates
 * bind to. Production and year rows pass their percentages to PerfTone for text and tone colors.
 * Month chips carry a filter label with its year and month, and raise change notifications when
 * their active flag toggles.
 */
namespace ElraTro.Desktop.App.ViewModels;

using System;

using Avalonia.Media;

using CommunityToolkit.Mvvm.ComponentModel;

using ElraTro.Desktop.Client;

// ---------------------------------------------------------------------------
// Dashboard grid row models — each row derives its display text, colors and
// font weight for binding in the grid templates.
// ---------------------------------------------------------------------------

public sealed record DashProductionRow(
    string Category,
    decimal TargetQty,
    decimal LyQty,
    decimal LmQty,
    decimal ReqPerDay,
    decimal ProdTillDate,
    decimal FinStockQty,
    decimal FinStockValue,
    decimal ExpectedProd,
    decimal PresentAvg,
    decimal ReqAvg,
    decimal Performance,
    bool IsTotal = false
)
{
    public string RowBg
        => IsTotal ? "#F1F5F9" : "Transparent";

    /// <summary>
    /// A positive value shows as is; zero or negative shows 0.00 plus its magnitude as surplus, so
    /// -12.4 gives "0.00 (12 surplus)" because N0 rounds away the fraction.
    /// </summary>
    public string ReqAvgText
        => ReqAvg > 0
            ? ReqAvg.ToString("N2")
            : $"0.00 ({Math.Abs(ReqAvg):N0} surplus)";

    /// <summary>
    /// Green marks the same zero-or-surplus case the text above labels.
    /// </summary>
    public string ReqAvgColor
        => ReqAvg <= 0 ? "#15803D" : "#0F172A";

    public string PerfText => PerfTone.Text(Performance);
    public string PerfBg   => PerfTone.Bg(Performance);
    public string PerfFg   => PerfTone.Fg(Performance);

    public FontWeight Weight
        => IsTotal ? FontWeight.Bold : FontWeight.Normal;
}

public sealed record DashYearRow(
    string Month,
    string LyQty,
    string TargetQty,
    string TargetValue,
    string AchvQty,
    string AchvValue,
    decimal QtyPct,
    decimal ValuePct,
    string ProdQty,
    string Bill,
    string CostPerUnit,
    bool IsCurrent,
    bool IsTotal = false
)
{
    /// <summary>
    /// Zero or negative values show "0%" without going through PerfTone, while the background and
    /// foreground still use the raw value.
    /// </summary>
    public string QtyPctText
        => QtyPct > 0 ? PerfTone.Text(QtyPct) : "0%";

    public string QtyPctBg => PerfTone.Bg(QtyPct);
    public string QtyPctFg => PerfTone.Fg(QtyPct);

    public string ValuePctText
        => ValuePct > 0 ? PerfTone.Text(ValuePct) : "0%";

    public string ValuePctBg => PerfTone.Bg(ValuePct);
    public string ValuePctFg => PerfTone.Fg(ValuePct);

    /// <summary>
    /// A row flagged both current and total gets the current tint, because IsCurrent is tested
    /// first.
    /// </summary>
    public string RowBg
        => IsCurrent ? "#EFF6FF" : IsTotal ? "#F1F5F9" : "Transparent";

    public FontWeight Weight
        => IsCurrent || IsTotal ? FontWeight.Bold : FontWeight.Normal;
}

/// <summary>Month chip for the Dashboard Summary filter row.</summary>
public partial class MonthChip : ObservableObject
{
    public MonthChip(string label, int year, int month)
    {
        Label = label;
        Year = year;
        Month = month;
    }

    public string Label { get; }
    public int Year { get; }
    public int Month { get; }

    /// <summary>
    /// The toolkit's source generator creates a public IsActive property from this field that
    /// raises PropertyChanged.
    /// </summary>
    [ObservableProperty]
    private bool _isActive;
}
