using BranoRel.Domain.Enums;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// Method is nullable, so a choice may carry no costing method.
/// </summary>
public sealed record CostingChoice(StockCostingMethod? Method, string Name, string Description)
{
    /// <summary>
    /// Pickers show Name; overriding ToString replaces the record's generated member listing.
    /// </summary>
    public override string ToString() => Name;
}

public sealed record CodeLabel(string Code, string Label)
{
    public override string ToString() => Label;
}
