namespace BranoRel.Application.Features.AddOns.Targets.Dtos;

/// <summary>
/// DTO representing the comprehensive target performance dashboard
/// with all analysis data required for visualization and reporting.
/// </summary>
public record TargetPerformanceDashboardDto
{
    /// <summary>
    /// The day counts are stored as given and are not derived from the dates or checked against
    /// them. In a 30-day month with DaysElapsed 12, RemainingDays is only 18 if the caller computed
    /// it that way.
    /// </summary>
    public TargetPerformanceDashboardDto(
        DateOnly AsOnDate,
        DateOnly FromDate,
        DateOnly ToDate,
        int Year,
        int Month,
        int TotalDaysInMonth,
        int DaysElapsed,
        int RemainingDays,
        Guid? SelectedStockGroupId,
        string? SelectedStockGroupName,
        PerformanceSummaryDto Summary,
        List<SalesQuantityAnalysisRowDto> SalesAnalysis,
        List<ProductionAnalysisRowDto> ProductionAnalysis,
        MonthlyGpNpResultDto GpNpAnalysis,
        List<YearlyTrendAnalysisRowDto> YearlyAnalysis,
        Guid? LinkedElectricityLedgerId = null,
        string? LinkedElectricityLedgerName = null,
        bool LedgerBaseOnlyActive = false,
        bool HasItemLevelVoucherData = true)
    {
        this.AsOnDate = AsOnDate;
        this.FromDate = FromDate;
        this.ToDate = ToDate;
        this.Year = Year;
        this.Month = Month;
        this.TotalDaysInMonth = TotalDaysInMonth;
        this.DaysElapsed = DaysElapsed;
        this.RemainingDays = RemainingDays;
        this.SelectedStockGroupId = SelectedStockGroupId;
        this.SelectedStockGroupName = SelectedStockGroupName;
        this.Summary = Summary;
        // The lists are stored by reference, not copied. Changes the caller makes to them
        // afterwards show up in this record, and the record's value equality compares the list
        // references rather than their contents.
        this.SalesAnalysis = SalesAnalysis;
        this.ProductionAnalysis = ProductionAnalysis;
        this.GpNpAnalysis = GpNpAnalysis;
        this.YearlyAnalysis = YearlyAnalysis;
        this.LinkedElectricityLedgerId = LinkedElectricityLedgerId;
        this.LinkedElectricityLedgerName = LinkedElectricityLedgerName;
        this.LedgerBaseOnlyActive = LedgerBaseOnlyActive;
        this.HasItemLevelVoucherData = HasItemLevelVoucherData;
    }

    /// <summary>
    /// Date at which data is displayed (typically today's date or capture date).
    /// </summary>
    public DateOnly AsOnDate { get; init; }

    /// <summary>
    /// Start date of the analysis period (typically first day of current month).
    /// </summary>
    public DateOnly FromDate { get; init; }

    /// <summary>
    /// End date of the analysis period.
    /// </summary>
    public DateOnly ToDate { get; init; }

    /// <summary>
    /// Target year for which this performance dashboard is viewed.
    /// </summary>
    public int Year { get; init; }

    /// <summary>
    /// Target month for which this performance dashboard is viewed.
    /// </summary>
    public int Month { get; init; }

    /// <summary>
    /// Total number of days in the target month.
    /// </summary>
    public int TotalDaysInMonth { get; init; }

    /// <summary>
    /// Number of days elapsed from month start to AsOnDate.
    /// </summary>
    public int DaysElapsed { get; init; }

    /// <summary>
    /// Number of remaining days in the target month from AsOnDate.
    /// </summary>
    public int RemainingDays { get; init; }

    /// <summary>
    /// Currently selected stock group filter for filtering analysis.
    /// </summary>
    public Guid? SelectedStockGroupId { get; init; }

    /// <summary>
    /// Name of the selected stock group filter for display purposes.
    /// </summary>
    public string? SelectedStockGroupName { get; init; }

    /// <summary>
    /// Summary of target performance.
    /// </summary>
    public PerformanceSummaryDto Summary { get; init; } = null!;

    /// <summary>
    /// Sales quantity analysis by stock group comparing Actual vs Target.
    /// </summary>
    public List<SalesQuantityAnalysisRowDto> SalesAnalysis { get; init; }

    /// <summary>
    /// Production analysis by stock group comparing Actual vs Target.
    /// </summary>
    public List<ProductionAnalysisRowDto> ProductionAnalysis { get; init; }

    /// <summary>
    /// Monthly GP/NP analysis.
    /// </summary>
    public MonthlyGpNpResultDto GpNpAnalysis { get; init; } = null!;

    /// <summary>
    /// Yearly performance trend analysis showing month-by-month achievement.
    /// </summary>
    public List<YearlyTrendAnalysisRowDto> YearlyAnalysis { get; init; }

    /// <summary>
    /// The electricity ledger mapped in MTP configuration.
    /// Null if not configured.
    /// </summary>
    public Guid? LinkedElectricityLedgerId { get; init; }
    /// <summary>
    /// The name is stored independently of LinkedElectricityLedgerId. Nothing here keeps the two in
    /// step, so one can be set while the other is null.
    /// </summary>
    public string? LinkedElectricityLedgerName { get; init; }

    /// <summary>
    /// True if actual billing includes only the base charge.
    /// </summary>
    public bool LedgerBaseOnlyActive { get; init; }

    /// <summary>
    /// False if no item-level voucher data was captured in this period.
    /// </summary>
    public bool HasItemLevelVoucherData { get; init; }

    /// <summary>
    /// The out parameters must stay in the same order as the constructor parameters so that
    /// construct and deconstruct round-trip positionally. Any new member needs to be added to both
    /// at the same position.
    /// </summary>
    public void Deconstruct(
        out DateOnly AsOnDate,
        out DateOnly FromDate,
        out DateOnly ToDate,
        out int Year,
        out int Month,
        out int TotalDaysInMonth,
        out int DaysElapsed,
        out int RemainingDays,
        out Guid? SelectedStockGroupId,
        out string? SelectedStockGroupName,
        out PerformanceSummaryDto Summary,
        out List<SalesQuantityAnalysisRowDto> SalesAnalysis,
        out List<ProductionAnalysisRowDto> ProductionAnalysis,
        out MonthlyGpNpResultDto GpNpAnalysis,
        out List<YearlyTrendAnalysisRowDto> YearlyAnalysis,
        out Guid? LinkedElectricityLedgerId,
        out string? LinkedElectricityLedgerName,
        out bool LedgerBaseOnlyActive,
        out bool HasItemLevelVoucherData)
    {
        AsOnDate = this.AsOnDate;
        FromDate = this.FromDate;
        ToDate = this.ToDate;
        Year = this.Year;
        Month = this.Month;
        TotalDaysInMonth = this.TotalDaysInMonth;
        DaysElapsed = this.DaysElapsed;
        RemainingDays = this.RemainingDays;
        SelectedStockGroupId = this.SelectedStockGroupId;
        SelectedStockGroupName = this.SelectedStockGroupName;
        Summary = this.Summary;
        SalesAnalysis = this.SalesAnalysis;
        ProductionAnalysis = this.ProductionAnalysis;
        GpNpAnalysis = this.GpNpAnalysis;
        YearlyAnalysis = this.YearlyAnalysis;
        LinkedElectricityLedgerId = this.LinkedElectricityLedgerId;
        LinkedElectricityLedgerName = this.LinkedElectricityLedgerName;
        LedgerBaseOnlyActive = this.LedgerBaseOnlyActive;
        HasItemLevelVoucherData = this.HasItemLevelVoucherData;
    }
}
