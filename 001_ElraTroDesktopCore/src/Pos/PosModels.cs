namespace ElraTro.Desktop.Core.Pos;

// Pure models of the billing engine — no DB, no core services.

public record PosHeldCartItem(
    Guid StockItemId, string StockItemName, string? Barcode,
    decimal Quantity, decimal Rate, decimal DiscountPercent,
    decimal TaxPercent, decimal Amount,
    string? UnitSymbol = null, string? AlternateUnitSymbol = null,
    decimal? AlternateUnitConversionFactor = null, bool HasAlternateUnit = false, bool UseAlternateUnit = false);

public record PosHeldBill(
    Guid Id, DateTime CreatedAt,
    string? CustomerName, string? CustomerPhone,
    decimal TotalAmount, string? Note,
    IReadOnlyList<PosHeldCartItem> Items);

/// <summary>
/// Held-bill queue. A bill is moved out of the cart onto this queue and later
/// recalled. The queue is kept in memory only.
/// </summary>
public class HeldBillsManager : IHeldBillsManager
{
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, PosHeldBill> _bills = new();

    public int Count => _bills.Count;

    public Guid HoldBill(string? customerName, string? customerPhone,
        IEnumerable<PosHeldCartItem> items, string? note = null)
    {
        var id = Guid.NewGuid();
        // Materialised once so the total and the stored lines come from the same enumeration.
        var lines = items.ToList();
        var held = new PosHeldBill(id, DateTime.Now, customerName, customerPhone,
            lines.Sum(x => x.Amount), note, lines);
        _bills[id] = held;
        return id;
    }

    public PosHeldBill? RecallBill(Guid id)
    {
        // Recall removes the bill, so a second recall of the same id returns null and the bill
        // cannot be loaded twice.
        _bills.TryRemove(id, out var bill);
        return bill;
    }

    public bool RemoveHeldBill(Guid id) => _bills.TryRemove(id, out _);

    /// <summary>
    /// Newest first; the result is a snapshot and later holds or recalls do not change it.
    /// </summary>
    public IReadOnlyList<PosHeldBill> GetHeldBills() =>
        _bills.Values.OrderByDescending(b => b.CreatedAt).ToList();

    public void Clear() => _bills.Clear();
}

/// <summary>
/// Historical rate per item for the SALE and PURCHASE billing screens.
/// Historical rates only FILL the gap (&gt; 0 only), same zero-rate guard as
/// the price lists.
/// </summary>
public sealed class ItemHistoryRates
{
    /// <summary>
    /// Shared instance with no history, so every lookup misses and the fallbacks return the master
    /// rate.
    /// </summary>
    public static readonly ItemHistoryRates Empty = new(null, null);

    private readonly Dictionary<Guid, decimal> _sales;
    private readonly Dictionary<Guid, decimal> _purchase;

    public ItemHistoryRates(
        IReadOnlyDictionary<Guid, decimal>? sales,
        IReadOnlyDictionary<Guid, decimal>? purchase)
    {
        // Zero and negative history rates are dropped here, so lookups only ever return positive
        // values.
        _sales = sales is null ? new() : sales.Where(p => p.Value > 0).ToDictionary(p => p.Key, p => p.Value);
        _purchase = purchase is null ? new() : purchase.Where(p => p.Value > 0).ToDictionary(p => p.Key, p => p.Value);
    }

    public decimal? SaleRate(Guid itemId) => _sales.TryGetValue(itemId, out var r) ? r : null;
    public decimal? PurchaseRate(Guid itemId) => _purchase.TryGetValue(itemId, out var r) ? r : null;

    /// <summary>History-or-Master fallback for the sale screens.</summary>
    public decimal ForSale(Guid itemId, decimal masterRate) =>
        masterRate <= 0 && _sales.TryGetValue(itemId, out var r) ? r : masterRate;

    /// <summary>History-or-Master fallback for the purchase screens.</summary>
    public decimal ForPurchase(Guid itemId, decimal masterRate) =>
        masterRate <= 0 && _purchase.TryGetValue(itemId, out var r) ? r : masterRate;

    /// <summary>
    /// Returns a new instance with the given billed sale rates folded in.
    /// Per item the higher of the existing and the billed rate is kept;
    /// non-positive rates are ignored.
    /// </summary>
    public ItemHistoryRates WithSales(IEnumerable<(Guid ItemId, decimal Rate)> billed)
    {
        var sales = new Dictionary<Guid, decimal>(_sales);
        foreach (var (itemId, rate) in billed)
        {
            // A billed rate only replaces history when it is higher, so a discounted sale never
            // lowers the stored rate; e.g. history 120 and billed 110 keeps 120.
            if (rate > 0 && (!sales.TryGetValue(itemId, out var prev) || rate > prev))
                sales[itemId] = rate;
        }
        // Rebuilding through the constructor filters out non-positive rates again; the purchase
        // map is passed through unchanged.
        return new ItemHistoryRates(sales, _purchase);
    }
}

/// <summary>
/// Pure rate-resolution order for a billing row:
/// Sale:     PriceList -> PartyLast -> History -> Master.
/// Purchase: PartyLast -> History -> Master.
/// </summary>
public static class ItemRateResolver
{
    /// <summary>
    /// Maps null, zero and negative to 0 so one "&gt; 0" test skips every unusable source.
    /// </summary>
    private static decimal Pos(decimal? v) => v is > 0 ? v.Value : 0;

    public static (decimal Rate, RateSource Source) ForSale(
        decimal? priceListRate, decimal? partyLastRate, decimal? historyRate, decimal masterRate)
    {
        if (Pos(priceListRate) > 0) return (priceListRate!.Value, RateSource.PriceList);
        if (Pos(partyLastRate) > 0) return (partyLastRate!.Value, RateSource.PartyLast);
        if (Pos(historyRate) > 0) return (historyRate!.Value, RateSource.History);
        // A non-positive master rate yields 0 with source None instead of passing a bad price
        // through.
        return masterRate > 0 ? (masterRate, RateSource.Master) : (0, RateSource.None);
    }

    public static (decimal Rate, RateSource Source) ForPurchase(
        decimal? partyLastRate, decimal? historyRate, decimal masterRate)
    {
        if (Pos(partyLastRate) > 0) return (partyLastRate!.Value, RateSource.PartyLast);
        if (Pos(historyRate) > 0) return (historyRate!.Value, RateSource.History);
        return masterRate > 0 ? (masterRate, RateSource.Master) : (0, RateSource.None);
    }

    /// <summary>
    /// Whether the entered rate deviates from the last rate by at least
    /// <paramref name="percent"/> (any deviation when percent is not positive).
    /// </summary>
    public static bool RateChanged(decimal rate, decimal? lastRate, decimal percent)
    {
        // No usable last rate or a non-positive entered rate never raises the flag.
        if (lastRate is null || lastRate.Value <= 0 || rate <= 0) return false;
        var diff = Math.Abs(rate - lastRate.Value);
        // Differences under half a cent are treated as no change, so 10.00 against 10.004 is never
        // flagged whatever the percent.
        if (diff < 0.005m) return false;               // rounding noise
        // Percent is measured against the last rate: last 100, entered 108 gives 8%, flagged at a
        // threshold of 5 but not at 10.
        return percent <= 0 || diff / lastRate.Value * 100m >= percent;
    }
}

/// <summary>Per-line numbers of a billing row.</summary>
public record PosLineInput(
    decimal Quantity, decimal Rate, decimal DiscountPercent,
    decimal TaxPercent, decimal DiscountValue = 0);
