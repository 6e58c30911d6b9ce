namespace ElraTro.Desktop.Core.Orders;

/// <summary>Where a quick-order row's rate came from (see <see cref="QuickOrder.RateFor"/>).</summary>
public enum QuickRateSource
{
    None,
    PriceList,
    LastBilled,
    /// <summary>The item's own standard sales rate.</summary>
    ItemRate,
    Standard = ItemRate,
}
