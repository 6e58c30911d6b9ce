namespace ElraTro.Desktop.Core.Orders;

/// <summary>
/// What quick order pricing needs to know: the items' own rates and the rates they were last
/// billed at, keyed by item id.
/// </summary>
public sealed record QuickOrderPricing(
    IReadOnlyDictionary<Guid, decimal> ItemRates,
    IReadOnlyDictionary<Guid, decimal> LastBilledRates);
