namespace BranoRel.Domain.Entities.AddOns;

/// <summary>
/// Values start at 1, so 0 is not a valid member.
/// </summary>
public enum AddOnItemType { RawMaterial = 1, FinishedGood = 2, Other = 3 }

public enum TargetGranularity
{
    StockGroupWise = 1, ItemWise = 2,
    // Names the Targets screens and API use for the group-wise sheet (the default granularity).
    ItemCategory = StockGroupWise, Group = StockGroupWise, Monthly = StockGroupWise, RawSalesQty = StockGroupWise,
}
