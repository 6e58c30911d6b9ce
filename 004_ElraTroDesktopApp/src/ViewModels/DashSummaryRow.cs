using Avalonia.Media;

namespace ElraTro.Desktop.App.ViewModels;

public static class PerfTone
{
    /// <summary>
    /// Thresholds are checked top down: 100 and above is green, 80 to under 100 amber, above 0 red,
    /// and 0 or negative slate, e.g. 85 gives amber.
    /// </summary>
    public static string Bg(decimal p) => p >= 100 ? "#DCFCE7" : p >= 80 ? "#FEF3C7" : p > 0 ? "#FEE2E2" : "#F1F5F9"; // green/amber/red/slate
    public static string Fg(decimal p) => p >= 100 ? "#15803D" : p >= 80 ? "#B45309" : p > 0 ? "#B91C1C" : "#94A3B8";
    /// <summary>
    /// Up to two decimals with trailing zeros dropped, e.g. 87.50 shows "87.5%".
    /// </summary>
    public static string Text(decimal p) => $"{p:0.##}%";
}

public sealed record DashSummaryRow(
    string Category, string MonthlyTarget, string TargetTillDate, string Achieved,
    string ExpectedMonthEnd, decimal Performance, string AchievedColor)
{
    public string PerfText => PerfTone.Text(Performance);
    public string PerfBg => PerfTone.Bg(Performance);
    public string PerfFg => PerfTone.Fg(Performance);
}

public sealed record DashSalesRow(
    string Category,
    decimal TargetQty, decimal LyQty, decimal LmQty,
    decimal ReqAvgPerDay, decimal SaleQtyTillDate, decimal AvgRate, decimal SaleValue,
    decimal ExpectedQty, decimal PresentAvg, decimal ReqDaily, decimal Performance,
    bool IsTotal = false,
    // Margin block: material cost of the qty sold + GP in value / % of
    // sale value.
    decimal MaterialCost = 0m,
    decimal McRate = 0m,
    decimal GpValue = 0m,
    decimal GpPercent = 0m,
    // True when McRate came from the Product Master, not derived —
    // marked with " *" in the MC RATE column.
    bool CostFromMaster = false)
{
    /// <summary>
    /// Total rows and rows with no quantity sold show no rate, since a per-unit cost means nothing
    /// there.
    /// </summary>
    public string McRateText => IsTotal || SaleQtyTillDate == 0
        ? string.Empty
        : "@ ₹" + McRate.ToString("N2") + "/unit" + (CostFromMaster ? " *" : string.Empty);
    public string McRateColor => CostFromMaster ? "#B45309" : "#64748B";
    // GP going negative (cost above sale) reads as a red warning.
    public string GpColor => GpValue < 0 ? "#B91C1C" : "#0F172A";
    public string GpPercentText => GpPercent.ToString("0.00") + "%";
    // Daily running qty. When at/above target (ReqDaily <= 0) show 0.00
    // together with the surplus amount.
    public string ReqDailyText => ReqDaily <= 0
        ? "0.00 (" + Math.Abs(ReqDaily).ToString("N0") + " surplus)"
        : ReqDaily.ToString("N2");
    public string ReqDailyTextColor => ReqDaily <= 0 ? "#15803D" : "#0F172A"; // green when ahead
    public string PerfText => PerfTone.Text(Performance);
    public string PerfBg => PerfTone.Bg(Performance);
    public string PerfFg => PerfTone.Fg(Performance);
    public FontWeight Weight => IsTotal ? FontWeight.Bold : FontWeight.Normal;
    public string RowBg => IsTotal ? "#F1F5F9" : "Transparent";
    /// <summary>
    /// Red only on non-total rows needing more per day than the present average; a zero or negative
    /// need never turns red.
    /// </summary>
    public string ReqDailyColor => !IsTotal && ReqDaily > PresentAvg && ReqDaily > 0 ? "#B91C1C" : "#0F172A";
}
