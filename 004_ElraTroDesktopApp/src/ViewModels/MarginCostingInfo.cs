/*
 * Records that describe margin costing settings for display, each option pairing a stored value
 * with a readable name and description.
 */
using System.Collections.Generic;

namespace ElraTro.Desktop.App.ViewModels;

public sealed record MarginCostingOption(string Value, string Name, string Description)
{
    /// <summary>
    /// Controls that render an option as text show Name rather than the record's generated text.
    /// </summary>
    public override string ToString() => Name;
}

public sealed record MarginCostingInfo(string Method, string EffectiveMethod, string MethodName, string MethodDescription,
                                       string ProductionCost, string EffectiveProductionCost, string ProductionCostName, string ProductionCostDescription,
                                       string Summary, List<MarginCostingOption> Methods, List<MarginCostingOption> ProductionCostOptions);
