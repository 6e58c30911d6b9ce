namespace BranoRel.Application.Features.PriceLists.Queries;

/// <summary>
/// Resolves the rate to default on an order line, using a Rate / LastBilled /
/// Standard / None priority. Pure function — fully unit-testable without the database.
/// </summary>
public static class OrderRateResolver
{
    /// <summary>
    /// Priority: active Self-Sales Price List rate, then the item's last billed rate, then
    /// the stock item's standard sales rate. Returns (0, "None") when nothing is found.
    /// </summary>
    public static (decimal Rate, string RateSource) Resolve(
        decimal? priceListRate, decimal? lastBilledRate, decimal salesRate)
    {
        // Zero or negative rates count as missing, so a zero price list rate falls through to the
        // last billed rate.
        if (priceListRate is > 0) return (priceListRate.Value, "PriceList");
        if (lastBilledRate is > 0) return (lastBilledRate.Value, "LastBilled");
        // Example: (null, 0, 120) returns (120, "Standard"); (null, null, 0) returns (0, "None").
        if (salesRate > 0) return (salesRate, "Standard");
        return (0, "None");
    }
}
