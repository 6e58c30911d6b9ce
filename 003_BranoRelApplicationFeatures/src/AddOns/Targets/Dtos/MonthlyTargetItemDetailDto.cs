/*
 * Holds one planned item line as an immutable record: the constructor copies each of its thirteen
 * arguments into an init-only property of the same name, and Deconstruct hands them back in that
 * same order. No value is computed or checked here, so the sales value and gross-profit figures
 * are stored exactly as the caller passes them.
 */
namespace BranoRel.Application.Features.AddOns.Targets.Dtos;

/// <summary>
/// Represents a single line item in an MTP (Monthly Target Plan) with detailed
/// analysis including quantity, pricing, GP/NP calculations and historical data.
/// </summary>
public record MonthlyTargetItemDetailDto
{
    /// <summary>
    /// Leaving out PresentCostRate gives 0m, so callers that never supply a present rate get zero.
    /// Every other argument is required.
    /// </summary>
    public MonthlyTargetItemDetailDto(
        Guid? Id,
        string? ItemCategoryName,
        Guid? StockItemId,
        Guid? StockItemGroupId,
        decimal TargetSalesQuantity,
        decimal AvgSellingPrice,
        decimal AvgCostRate,
        decimal ExpectedSalesValue,
        decimal ExpectedGpPercent,
        decimal ExpectedGpAmount,
        decimal TargetProductionQuantity,
        HistoricalItemDataDto History,
        decimal PresentCostRate = 0m)
    {
        this.Id = Id;
        this.ItemCategoryName = ItemCategoryName;
        this.StockItemId = StockItemId;
        this.StockItemGroupId = StockItemGroupId;
        this.TargetSalesQuantity = TargetSalesQuantity;
        this.AvgSellingPrice = AvgSellingPrice;
        this.AvgCostRate = AvgCostRate;
        this.ExpectedSalesValue = ExpectedSalesValue;
        this.ExpectedGpPercent = ExpectedGpPercent;
        this.ExpectedGpAmount = ExpectedGpAmount;
        this.TargetProductionQuantity = TargetProductionQuantity;
        this.History = History;
        this.PresentCostRate = PresentCostRate;
    }

    /// <summary>
    /// Record value equality compares all of these properties, including History through its own
    /// Equals, so two lines with equal figures compare as equal.
    /// </summary>
    public Guid? Id { get; init; }
    public string? ItemCategoryName { get; init; }
    public Guid? StockItemId { get; init; }
    public Guid? StockItemGroupId { get; init; }

    // Quantity and Pricing
    public decimal TargetSalesQuantity { get; init; }
    public decimal AvgSellingPrice { get; init; }
    public decimal AvgCostRate { get; init; }
    public decimal ExpectedSalesValue { get; init; }

    // GP/NP Analysis
    public decimal ExpectedGpPercent { get; init; }
    public decimal ExpectedGpAmount { get; init; }
    public decimal TargetProductionQuantity { get; init; }
    /// <summary>
    /// The constructor body runs after this initializer and always assigns the History argument, so
    /// null! only silences the nullable warning. A null argument is still stored as null.
    /// </summary>
    public HistoricalItemDataDto History { get; init; } = null!;

    public decimal PresentCostRate { get; init; }

    /// <summary>
    /// The outputs follow the constructor's parameter order, so positional deconstruction of all
    /// thirteen values works. A property added to the constructor needs a matching out parameter in
    /// the same position.
    /// </summary>
    public void Deconstruct(
        out Guid? Id,
        out string? ItemCategoryName,
        out Guid? StockItemId,
        out Guid? StockItemGroupId,
        out decimal TargetSalesQuantity,
        out decimal AvgSellingPrice,
        out decimal AvgCostRate,
        out decimal ExpectedSalesValue,
        out decimal ExpectedGpPercent,
        out decimal ExpectedGpAmount,
        out decimal TargetProductionQuantity,
        out HistoricalItemDataDto History,
        out decimal PresentCostRate)
    {
        Id = this.Id;
        ItemCategoryName = this.ItemCategoryName;
        StockItemId = this.StockItemId;
        StockItemGroupId = this.StockItemGroupId;
        TargetSalesQuantity = this.TargetSalesQuantity;
        AvgSellingPrice = this.AvgSellingPrice;
        AvgCostRate = this.AvgCostRate;
        ExpectedSalesValue = this.ExpectedSalesValue;
        ExpectedGpPercent = this.ExpectedGpPercent;
        ExpectedGpAmount = this.ExpectedGpAmount;
        TargetProductionQuantity = this.TargetProductionQuantity;
        History = this.History;
        PresentCostRate = this.PresentCostRate;
    }
}
