/*
 * Holds one category's monthly sales and production plan and derives its expected sales value and
 * gross profit. The constructor and Update use the same calculation: sales value is quantity times
 * price, rounded to 2 places. When a positive cost rate is given, the GP amount and GP percent
 * come from that cost; otherwise the supplied percent is kept and the amount is derived from it.
 * Update overwrites every figure but keeps the existing stock item and group links when nulls are
 * passed.
 */
using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.AddOns;

#region DOCUMENTATION

/*
 * WORKFLOW SCENARIO:
 * Child entity representing the individual item category target within a MonthlyTarget plan.
 * Tracks expected sales quantity, average selling price, and expected gross profit percentage.
 */

/// <summary>
/// Child entity of MonthlyTarget representing itemized sales plan per category group/skew.
/// </summary>

#endregion

public class MonthlyTargetItem : BaseAuditableEntity
{
    public Guid MonthlyTargetId { get; private set; }
    public string ItemCategoryName { get; private set; } = null!;
    public Guid? StockItemId { get; private set; }
    public Guid? StockItemGroupId { get; private set; }
    public decimal TargetSalesQuantity { get; private set; }
    public decimal AvgSellingPrice { get; private set; }
    public decimal AvgCostRate { get; private set; } // Average direct costing variable cost per unit included for GP calculation
    public decimal ExpectedSalesValue { get; private set; }
    public decimal ExpectedGpPercent { get; private set; }
    public decimal ExpectedGpAmount { get; private set; }

    // Planned production quantity for this item/group for this month (input by Production HOD/Finance Dept)
    public decimal TargetProductionQuantity { get; private set; }

    private MonthlyTargetItem() { }

    public MonthlyTargetItem(
        Guid monthlyTargetId,
        string itemCategoryName,
        decimal targetSalesQuantity,
        decimal avgSellingPrice,
        decimal avgCostRate = 0m,
        decimal expectedGpPercent = 25.0m,
        decimal targetProductionQuantity = 0m,
        Guid? stockItemId = null,
        Guid? stockItemGroupId = null)
    {
        MonthlyTargetId = Guard.AgainstEmpty(monthlyTargetId, nameof(monthlyTargetId));
        ItemCategoryName = Guard.AgainstNullOrWhiteSpace(itemCategoryName, nameof(itemCategoryName));
        
        TargetSalesQuantity = targetSalesQuantity;
        AvgSellingPrice = avgSellingPrice;
        AvgCostRate = avgCostRate;
        // For example, 100 units at 12.50 gives 1250.00.
        ExpectedSalesValue = Math.Round(targetSalesQuantity * avgSellingPrice, 2, MidpointRounding.AwayFromZero);
        
        // Calculate Expected GP using true variable direct costing deduction when rate is provided
        decimal costValue = Math.Round(targetSalesQuantity * avgCostRate, 2, MidpointRounding.AwayFromZero);
        // Continuing that example at a cost rate of 9.00: cost is 900.00, GP amount is 350.00 and
        // GP percent is 350/1250×100 = 28.00. A zero sales value falls back to the supplied
        // percent, because dividing a decimal by zero would throw.
        if (avgCostRate > 0m)
        {
            ExpectedGpAmount = Math.Round(ExpectedSalesValue - costValue, 2, MidpointRounding.AwayFromZero);
            ExpectedGpPercent = ExpectedSalesValue > 0m 
                ? Math.Round((ExpectedGpAmount / ExpectedSalesValue) * 100, 2, MidpointRounding.AwayFromZero) 
                : expectedGpPercent;
        }
        else
        {
            // A zero or negative cost rate lets the supplied percent drive the amount; for
            // example, 25% of 1250.00 gives 312.50.
            ExpectedGpPercent = expectedGpPercent;
            ExpectedGpAmount = Math.Round(ExpectedSalesValue * (expectedGpPercent / 100m), 2, MidpointRounding.AwayFromZero);
        }

        TargetProductionQuantity = targetProductionQuantity;

        StockItemId = stockItemId;
        StockItemGroupId = stockItemGroupId;
    }

    /// <summary>
    /// MonthlyTarget.UpsertItem calls this when a non-deleted row already has the same trimmed
    /// category name, ignoring case. Omitted arguments reset the cost rate to 0 and the GP percent
    /// to 25, so callers must pass the full set.
    /// </summary>
    public void Update(
        decimal targetSalesQuantity,
        decimal avgSellingPrice,
        decimal avgCostRate = 0m,
        decimal expectedGpPercent = 25.0m,
        decimal targetProductionQuantity = 0m,
        Guid? stockItemId = null,
        Guid? stockItemGroupId = null)
    {
        TargetSalesQuantity = targetSalesQuantity;
        AvgSellingPrice = avgSellingPrice;
        AvgCostRate = avgCostRate;
        ExpectedSalesValue = Math.Round(targetSalesQuantity * avgSellingPrice, 2, MidpointRounding.AwayFromZero);
        
        decimal costValue = Math.Round(targetSalesQuantity * avgCostRate, 2, MidpointRounding.AwayFromZero);
        if (avgCostRate > 0m)
        {
            ExpectedGpAmount = Math.Round(ExpectedSalesValue - costValue, 2, MidpointRounding.AwayFromZero);
            ExpectedGpPercent = ExpectedSalesValue > 0m 
                ? Math.Round((ExpectedGpAmount / ExpectedSalesValue) * 100, 2, MidpointRounding.AwayFromZero) 
                : expectedGpPercent;
        }
        else
        {
            ExpectedGpPercent = expectedGpPercent;
            ExpectedGpAmount = Math.Round(ExpectedSalesValue * (expectedGpPercent / 100m), 2, MidpointRounding.AwayFromZero);
        }

        // Unlike the stock links below, this is always overwritten, so a call that omits it resets
        // it to 0.
        TargetProductionQuantity = targetProductionQuantity;

        // A null keeps the current link, so a link cannot be cleared through this method.
        if (stockItemId.HasValue) StockItemId = stockItemId;
        if (stockItemGroupId.HasValue) StockItemGroupId = stockItemGroupId;
    }
}
