using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Reports.Common;

/// <summary>
/// Pricing a stock position under one of the valuation methods. Pure: callers
/// load the movements and options, then hand over primitives.
/// </summary>
public static class StockCostingEngine
{
    /// <summary>
    /// The method that applies to an item: its own, else the company's, else
    /// moving average.
    /// </summary>
    public static StockCostingMethod Resolve(StockCostingMethod? itemMethod, StockCostingMethod? companyMethod)
    {
        return itemMethod ?? companyMethod ?? StockCostingMethod.MovingAverage;
    }

    /// <summary>
    /// Prices a position: the closing quantity, and the value those units are
    /// carrying under the method. <paramref name="asOf"/> bounds the movements
    /// taken into account — a voucher dated after it has not happened yet.
    /// </summary>
    public static StockCostResult Compute(
        StockCostingMethod method,
        StockCostInput item,
        IReadOnlyList<StockMovementEvent> movements,
        DateOnly asOf,
        int fyStartMonth = 4)
    {
        // An out-of-range month silently becomes April, the default.
        if (fyStartMonth is < 1 or > 12)
        {
            fyStartMonth = 4;
        }

        return method switch
        {
            StockCostingMethod.MovingAverage => MovingAverage(item, movements, asOf),
            StockCostingMethod.AvgCost =>
                PeriodicAverage(item, movements, asOf, d => FinancialYearKey(d, fyStartMonth)),
            StockCostingMethod.MonthlyAvgCost =>
                PeriodicAverage(item, movements, asOf, d => d.Year * 12 + d.Month),
            StockCostingMethod.Fifo => AnnualLayers(item, movements, asOf, fyStartMonth, lifo: false),
            StockCostingMethod.LifoAnnual => AnnualLayers(item, movements, asOf, fyStartMonth, lifo: true),
            StockCostingMethod.FifoPerpetual => PerpetualLayers(item, movements, asOf, lifo: false),
            StockCostingMethod.LifoPerpetual => PerpetualLayers(item, movements, asOf, lifo: true),
            StockCostingMethod.LastPurchaseCost => LastPurchase(item, movements, asOf),
            StockCostingMethod.StdCost => Standard(item, movements, asOf, fyStartMonth),
            StockCostingMethod.AtZeroCost =>
                new StockCostResult(Quantity(item, movements, asOf), 0m),
            _ => MovingAverage(item, movements, asOf),
        };
    }

    /// <summary>
    /// Starts a forward walk over one item's movements: events are applied in date order and the
    /// value can be read at any cut without reloading them.
    /// </summary>
    public static StockCostingRun Begin(StockCostingMethod method, StockCostInput item, int fyStartMonth = 4)
        => new(method, item, fyStartMonth);

    /// <summary>
    /// Rate at which a shortage is charged out as of a date: the standard rate in
    /// force, else the last purchase rate, else the base rate.
    /// </summary>
    public static decimal ShortageRate(
        StockCostingMethod method,
        StockCostInput item,
        IReadOnlyList<StockMovementEvent> movements,
        DateOnly asOf)
    {
        if (method == StockCostingMethod.AtZeroCost)
        {
            return 0m;
        }

        if (method == StockCostingMethod.StdCost)
        {
            // The latest standard effective on or before the cut-off applies. If there is none,
            // the shortage falls through to the last purchase rate.
            var standard = (item.StandardCosts ?? [])
                .Where(s => s.EffectiveFrom <= asOf)
                .OrderBy(s => s.EffectiveFrom)
                .LastOrDefault();
            if (standard is not null)
            {
                return standard.Rate;
            }
        }

        // The rate of the last purchase on record, with the base rate as fallback.
        var last = 0m;
        foreach (var m in movements)
        {
            // Movements must arrive in date order. The loop stops at the first one past the
            // cut-off.
            if (m.Date > asOf)
            {
                break;
            }

            if (Classify(m) != Kind.Receipt)
            {
                continue;
            }

            var rate = UnitCost(m);
            // Receipts without a positive cost are skipped, so a free receipt never overrides the
            // last paid rate.
            if (rate > 0m)
            {
                last = rate;
            }
        }

        return last > 0m ? last : item.BaseRate;
    }

    /// <summary>
    /// The financial year a date belongs to, named by the year its April (or other
    /// start-month) falls in: FY2025-26 holds April 2025 through March 2026.
    /// </summary>
    public static int FinancialYearKey(DateOnly date, int fyStartMonth)
    {
        // With April as the start month, 15 Feb 2026 gives 2025 and 1 Apr 2026 gives 2026.
        return date.Month < fyStartMonth ? date.Year - 1 : date.Year;
    }

    /// <summary>The day before a cut-off — the instant a prior year ended.</summary>
    public static DateOnly DayBefore(DateOnly cut)
    {
        // MinValue has no day before it, and AddDays(-1) would throw.
        return cut == DateOnly.MinValue ? DateOnly.MinValue : cut.AddDays(-1);
    }

    private static Kind Classify(StockMovementEvent m)
    {
        return m.Category switch
        {
            VoucherCategory.Purchase => Kind.Receipt,
            VoucherCategory.DebitNote => Kind.PurchaseReturn,
            VoucherCategory.CreditNote => Kind.SalesReturn,
            VoucherCategory.Sales or VoucherCategory.DeliveryNote or VoucherCategory.JobWorkOut => Kind.Issue,
            VoucherCategory.Journal or VoucherCategory.StockJournal
                => m.IsInward ? Kind.Receipt : Kind.Issue,
            VoucherCategory.PhysicalStock => Kind.Count,
            _ => Kind.None,
        };
    }

    private static decimal NextQty(decimal qty, Kind kind, decimal q)
    {
        return kind switch
        {
            Kind.Receipt or Kind.SalesReturn => qty + q,
            Kind.Issue or Kind.PurchaseReturn => qty - q,
            Kind.Count => q,
            _ => qty,
        };
    }

    /// <summary>
    /// What a movement is worth outright: its amount when the ledger carries one,
    /// otherwise quantity at the voucher rate.
    /// </summary>
    private static decimal LineValue(StockMovementEvent m)
    {
        // A recorded amount wins over quantity times rate. Zero or negative amounts fall back to
        // the voucher rate.
        return m.Amount > 0m ? m.Amount : m.Quantity * m.Rate;
    }

    /// <summary>This movement's own per-unit cost, where it carries one.</summary>
    private static decimal UnitCost(StockMovementEvent m)
    {
        // A zero or negative quantity yields a cost of 0, which callers treat as "no rate".
        return m.Quantity > 0m ? LineValue(m) / m.Quantity : 0m;
    }

    /// <summary>
    /// Returns the first candidate above zero, in argument order, or 0 if there is none. Argument
    /// order sets the fallback priority.
    /// </summary>
    private static decimal Positive(params decimal[] candidates)
    {
        foreach (var candidate in candidates)
        {
            if (candidate > 0m)
            {
                return candidate;
            }
        }

        return 0m;
    }

    /// <summary>The closing quantity under the running-balance arithmetic.</summary>
    private static decimal Quantity(StockCostInput item, IReadOnlyList<StockMovementEvent> movements, DateOnly asOf)
    {
        var qty = item.OpeningQty;
        foreach (var m in movements)
        {
            if (m.Date > asOf)
            {
                break;
            }

            qty = NextQty(qty, Classify(m), m.Quantity);
        }

        return qty;
    }

    /// <summary>
    /// A priced position: the value a rate gives to the surviving quantity. An
    /// empty position carries nothing, whatever its last rate was.
    /// </summary>
    private static StockCostResult Priced(decimal qty, decimal rate)
    {
        // An empty or negative position is valued at zero, not at a negative amount.
        return new StockCostResult(qty, qty > 0m ? qty * rate : 0m);
    }

    /// <summary>
    /// Weighted average, re-struck at every movement. The base rate of the item
    /// master prices the opening stock and any position left without value.
    /// </summary>
    private static StockCostResult MovingAverage(
        StockCostInput item,
        IReadOnlyList<StockMovementEvent> movements,
        DateOnly asOf)
    {
        var rate = item.BaseRate;
        var qty = item.OpeningQty;
        var value = qty * rate;
        foreach (var m in movements)
        {
            if (m.Date > asOf)
            {
                break;
            }

            // The running rate is passed in as the fallback for movements that carry no value of
            // their own. In this loop it always stays at the base rate.
            StockValuationCalculator.ApplyMovement(
                ref qty, ref value, m.Category, m.IsInward, m.Quantity, m.Amount, m.Rate, rate);
        }

        // When the value goes to zero or below but units remain, those units are priced at the
        // base rate. A position at or below zero carries no value.
        return new StockCostResult(qty, qty <= 0m ? 0m : value <= 0m ? qty * rate : value);
    }

    /// <summary>
    /// One rate for each period. Inflows add to the running balance — receipts at
    /// their landed cost, purchase returns taken back out at theirs. The pool is
    /// reset whenever a later period opens, with the closing stock carried in at
    /// the previous period's rate.
    /// </summary>
    private static StockCostResult PeriodicAverage(
        StockCostInput item,
        IReadOnlyList<StockMovementEvent> movements,
        DateOnly asOf,
        Func<DateOnly, int> periodOf)
    {
        var edge = item.BaseRate;
        var qty = item.OpeningQty;
        var openQty = Math.Max(qty, 0m);
        var openVal = openQty * edge;
        var inQty = 0m;
        var inVal = 0m;
        var carry = edge;

        decimal PeriodRate()
        {
            var balQty = openQty + inQty;
            var balVal = openVal + inVal;
            // An empty or valueless pool keeps the previous period's rate instead of dividing by
            // zero.
            return balQty > 0m && balVal > 0m ? balVal / balQty : carry;
        }

        int? current = null;
        foreach (var m in movements)
        {
            if (m.Date > asOf)
            {
                break;
            }

            var kind = Classify(m);
            if (kind == Kind.None)
            {
                continue;
            }

            var key = periodOf(m.Date);
            if (current is null)
            {
                current = key;
            }
            else if (key != current)
            {
                // A new period opens when the first classified movement of a later period arrives.
                // The rate of the period just ended is fixed before the pool resets, and it
                // becomes the fallback for the new period.
                carry = PeriodRate();
                // A negative closing quantity carries in as zero, so a shortage never brings
                // negative value into the next period.
                openQty = Math.Max(qty, 0m);
                openVal = openQty * carry;
                inQty = 0m;
                inVal = 0m;
                current = key;
            }

            switch (kind)
            {
                case Kind.Receipt:
                    inQty += m.Quantity;
                    inVal += LineValue(m);
                    break;
                case Kind.PurchaseReturn:
                    // A purchase return takes its own landed value out of the pool. Other issues
                    // lower only qty, so every issue in the period leaves the period rate
                    // unchanged.
                    inQty -= m.Quantity;
                    inVal -= LineValue(m);
                    break;
            }

            qty = NextQty(qty, kind, m.Quantity);
        }

        return Priced(qty, PeriodRate());
    }

    /// <summary>
    /// Annual layer valuation. Stock opens as a layer at the base rate; purchases
    /// open new layers at landed cost. At each year boundary only the layers still
    /// in hand are carried forward, chosen under the method: newest-out for LIFO,
    /// oldest-out for FIFO. The current year is dissolved the same way at the end.
    /// </summary>
    private static StockCostResult AnnualLayers(
        StockCostInput item,
        IReadOnlyList<StockMovementEvent> movements,
        DateOnly asOf,
        int fyStartMonth,
        bool lifo)
    {
        var edge = item.BaseRate;
        var qty = item.OpeningQty;
        var layers = new List<(decimal Qty, decimal Rate)>();
        // A negative or zero opening opens no layer. The shortfall is covered later by Survivors
        // at the fallback rate.
        if (qty > 0m)
        {
            layers.Add((qty, edge));
        }

        var lastRate = 0m;
        int? currentKey = null;
        List<(decimal Qty, decimal Rate)> survivors;
        foreach (var m in movements)
        {
            if (m.Date > asOf)
            {
                break;
            }

            var kind = Classify(m);
            if (kind == Kind.None)
            {
                continue;
            }

            var key = FinancialYearKey(m.Date, fyStartMonth);
            if (currentKey is null)
            {
                currentKey = key;
            }
            else if (key != currentKey)
            {
                // At a year boundary the layers shrink to what is still in hand. Issues in this
                // method never consume layers one by one; the year-end cut decides which costs
                // survive.
                layers = Survivors(layers, qty, lifo, Positive(lastRate, edge));
                currentKey = key;
            }

            switch (kind)
            {
                case Kind.Receipt:
                {
                    var rate = UnitCost(m);
                    if (m.Quantity > 0m)
                    {
                        layers.Add((m.Quantity, rate));
                    }

                    if (rate > 0m)
                    {
                        lastRate = rate;
                    }

                    break;
                }

                case Kind.PurchaseReturn:
                    // A purchase return always comes off the newest layer, whatever the method,
                    // since it undoes a recent receipt.
                    TrimNewest(layers, m.Quantity);
                    break;

                case Kind.SalesReturn:
                    if (m.Quantity > 0m)
                    {
                        layers.Add((m.Quantity, Positive(lastRate, edge, m.Rate)));
                    }

                    break;

                case Kind.Count:
                    if (m.Quantity > qty)
                    {
                        // A count above the running quantity opens a layer for the excess only. A
                        // count below it removes nothing here, because Survivors trims to the
                        // quantity at the next cut.
                        layers.Add((m.Quantity - qty, Positive(AverageRate(layers), lastRate, edge)));
                    }

                    break;
            }

            qty = NextQty(qty, kind, m.Quantity);
        }

        // The current year is cut exactly like a year boundary, so stock held at the cut-off is
        // priced by the same rule.
        survivors = Survivors(layers, qty, lifo, Positive(lastRate, edge));
        return new StockCostResult(
            qty,
            qty > 0m ? survivors.Sum(l => l.Qty * l.Rate) : 0m);
    }

    private static decimal AverageRate(List<(decimal Qty, decimal Rate)> layers)
    {
        var qty = layers.Sum(l => l.Qty);
        // An empty or negative total returns 0, so callers fall through to their next rate.
        return qty <= 0m ? 0m : layers.Sum(l => l.Qty * l.Rate) / qty;
    }

    private static void TrimNewest(List<(decimal Qty, decimal Rate)> layers, decimal qty)
    {
        while (qty > 0m && layers.Count > 0)
        {
            var last = layers.Count - 1;
            var (layerQty, layerRate) = layers[last];
            var take = Math.Min(layerQty, qty);
            qty -= take;
            // The whole layer is used up, so it is removed and no zero-quantity layer is kept.
            if (take >= layerQty)
            {
                layers.RemoveAt(last);
            }
            else
            {
                layers[last] = (layerQty - take, layerRate);
            }
        }
    }

    /// <summary>
    /// The layers still in hand at a cut-off, oldest first. Any quantity the
    /// layers cannot cover is put first at their average rate, or at the
    /// fallback rate.
    /// </summary>
    private static List<(decimal Qty, decimal Rate)> Survivors(
        List<(decimal Qty, decimal Rate)> layers,
        decimal qty,
        bool lifo,
        decimal fallbackRate)
    {
        var survivors = new List<(decimal Qty, decimal Rate)>();
        if (qty <= 0m)
        {
            return survivors;
        }

        var remaining = qty;
        if (lifo)
        {
            // Under LIFO the newest units went out first, so the oldest layers are the ones that
            // survive. For example, layers 10@5 and 10@8 with 12 in hand give 10@5 and 2@8.
            foreach (var (layerQty, rate) in layers)
            {
                if (remaining <= 0m)
                {
                    break;
                }

                var take = Math.Min(layerQty, remaining);
                survivors.Add((take, rate));
                remaining -= take;
            }
        }
        else
        {
            for (var i = layers.Count - 1; i >= 0 && remaining > 0m; i--)
            {
                var take = Math.Min(layers[i].Qty, remaining);
                // Walking back from the newest layer and inserting at the front keeps the
                // survivors oldest first, the same order the LIFO branch produces. Under FIFO the
                // newest layers are the ones left in hand.
                survivors.Insert(0, (take, layers[i].Rate));
                remaining -= take;
            }
        }

        if (remaining > 0m)
        {
            // This covers a position larger than the layers hold. The uncovered quantity goes at
            // the front, so it counts as the oldest stock.
            survivors.Insert(0, (remaining, Positive(AverageRate(survivors), fallbackRate)));
        }

        return survivors;
    }

    /// <summary>
    /// A real layer ledger, move by move: every receipt opens a layer at its own
    /// cost, every issue consumes layers in the method's order at the cost they
    /// carry. The pool never resets, so nothing is repriced at a year end — and
    /// stock that arrives while a deficit stands relieves the deficit before it
    /// opens any layer.
    /// </summary>
    private static StockCostResult PerpetualLayers(
        StockCostInput item,
        IReadOnlyList<StockMovementEvent> movements,
        DateOnly asOf,
        bool lifo)
    {
        var edge = item.BaseRate;
        var book = new LayerBook();
        if (item.OpeningQty > 0m)
        {
            book.Add(item.OpeningQty, edge);
        }
        else if (item.OpeningQty < 0m)
        {
            // A negative opening is recorded as a deficit with no layers, so the first receipts
            // cover it before they open any layer.
            book.Consume(-item.OpeningQty, lifo);
        }

        var lastRate = 0m;
        var lastIssueRate = 0m;
        foreach (var m in movements)
        {
            if (m.Date > asOf)
            {
                break;
            }

            switch (Classify(m))
            {
                case Kind.Receipt:
                {
                    var rate = UnitCost(m);
                    book.Add(m.Quantity, rate);
                    if (rate > 0m)
                    {
                        lastRate = rate;
                    }

                    break;
                }

                case Kind.Issue:
                {
                    var (outVal, outQty) = book.Consume(m.Quantity, lifo);
                    if (outQty > 0m)
                    {
                        lastIssueRate = outVal / outQty;
                    }

                    break;
                }

                case Kind.PurchaseReturn:
                    // Returns to a supplier take the newest layers, even under FIFO.
                    book.Consume(m.Quantity, newestFirst: true);
                    break;

                case Kind.SalesReturn:
                    // Sales returns re-enter at the cost the last issue carried. If there is none,
                    // the fallback order is the last receipt rate, then the base rate, then the
                    // voucher rate.
                    book.Add(m.Quantity, Positive(lastIssueRate, lastRate, edge, m.Rate));
                    break;

                case Kind.Count:
                {
                    // A recount arrives as the new position. Whatever was overstated
                    // is written off under the method's own arithmetic; whatever was
                    // understated comes in at the rate the books carried it at.
                    var before = book.Qty;
                    if (m.Quantity < before)
                    {
                        book.Consume(before - m.Quantity, lifo);
                    }
                    else if (m.Quantity > before)
                    {
                        // An understated count is priced at the pool's current average, so it does
                        // not shift the average rate.
                        book.Add(m.Quantity - before, Positive(book.AvgRate, lastRate, edge));
                    }

                    break;
                }
            }
        }

        var qty = book.Qty;
        // An empty or negative position reports zero value even if layers remain beside a deficit.
        return new StockCostResult(qty, qty > 0m ? book.Value : 0m);
    }

    /// <summary>
    /// The rate of the last receipt or opening purchase, else the base rate,
    /// applied to the closing quantity.
    /// </summary>
    private static StockCostResult LastPurchase(
        StockCostInput item,
        IReadOnlyList<StockMovementEvent> movements,
        DateOnly asOf)
    {
        var rate = item.BaseRate;
        var qty = item.OpeningQty;
        foreach (var m in movements)
        {
            if (m.Date > asOf)
            {
                break;
            }

            var kind = Classify(m);
            // Only purchases set the rate. Inward journal movements count toward quantity here,
            // but their rate is ignored.
            if (kind == Kind.Receipt && m.Category is VoucherCategory.Purchase)
            {
                var arrived = UnitCost(m);
                if (arrived > 0m)
                {
                    rate = arrived;
                }
            }

            qty = NextQty(qty, kind, m.Quantity);
        }

        return Priced(qty, rate);
    }

    /// <summary>
    /// The standard rate in force at the cut-off. An item without one values
    /// stock at the financial-year periodic average.
    /// </summary>
    private static StockCostResult Standard(
        StockCostInput item,
        IReadOnlyList<StockMovementEvent> movements,
        DateOnly asOf,
        int fyStartMonth)
    {
        decimal rate = 0;
        var found = false;
        // Sorting by effective date lets the loop stop at the first standard dated after the
        // cut-off, keeping the last one in force.
        foreach (var standard in (item.StandardCosts ?? []).OrderBy(s => s.EffectiveFrom))
        {
            if (standard.EffectiveFrom > asOf)
            {
                break;
            }

            rate = standard.Rate;
            found = true;
        }

        if (!found)
        {
            // With no standard in force, the item is valued at the financial-year periodic
            // average.
            return Compute(StockCostingMethod.AvgCost, item, movements, asOf, fyStartMonth);
        }

        return Priced(Quantity(item, movements, asOf), rate);
    }

    /// <summary>
    /// The pool behind the perpetual methods: layers carry their own cost, so
    /// issues consume value as well as quantity, and stock taken out before it
    /// arrived is held as a deficit until it does.
    /// </summary>
    private sealed class LayerBook
    {
        private readonly List<(decimal Qty, decimal Rate)> _layers = [];

        public decimal Deficit
        {
            get;
            private set;
        }

        /// <summary>
        /// Qty can go negative while a deficit stands. Value counts only the layers.
        /// </summary>
        public decimal Qty => _layers.Sum(l => l.Qty) - Deficit;

        public decimal Value => _layers.Sum(l => l.Qty * l.Rate);

        public decimal AvgRate => StockCostingEngine.AverageRate(_layers);

        public void Add(decimal qty, decimal rate)
        {
            if (qty <= 0m)
            {
                return;
            }

            // Stock that arrives while a deficit stands fills the deficit first. The deficit has
            // no value, so the covered units add no value to the pool: Deficit 3, then Add(5, 10),
            // leaves one layer of 2@10.
            if (Deficit > 0m)
            {
                var covered = Math.Min(Deficit, qty);
                Deficit -= covered;
                qty -= covered;
            }

            if (qty > 0m)
            {
                _layers.Add((qty, rate));
            }
        }

        /// <summary>Takes a quantity out and reports the value and quantity it carried.</summary>
        public (decimal Value, decimal Qty) Consume(decimal qty, bool newestFirst)
        {
            decimal outVal = 0, outQty = 0;
            while (qty > 0m && _layers.Count > 0)
            {
                var index = newestFirst ? _layers.Count - 1 : 0;
                var (layerQty, layerRate) = _layers[index];
                var take = Math.Min(layerQty, qty);
                outVal += take * layerRate;
                outQty += take;
                qty -= take;
                if (take >= layerQty)
                {
                    _layers.RemoveAt(index);
                }
                else
                {
                    _layers[index] = (layerQty - take, layerRate);
                }
            }

            if (qty > 0m)
            {
                // Any quantity the layers could not supply becomes a deficit. It lowers Qty but
                // never Value.
                Deficit += qty;
            }

            return (outVal, outQty);
        }
    }

    private enum Kind
    {
        None,
        Receipt,
        Issue,
        PurchaseReturn,
        SalesReturn,
        Count,
    }
}

/// <summary>
/// One item's position during a forward walk (<see cref="StockCostingEngine.Begin"/>): the events
/// applied so far, priced under the method when read.
/// </summary>
public sealed class StockCostingRun
{
    private readonly StockCostingMethod _method;
    private readonly StockCostInput _item;
    private readonly int _fyStartMonth;
    private readonly List<StockMovementEvent> _applied = new();

    internal StockCostingRun(StockCostingMethod method, StockCostInput item, int fyStartMonth)
    {
        _method = method;
        _item = item;
        _fyStartMonth = fyStartMonth;
    }

    /// <summary>Folds in the next event; events must arrive in date order.</summary>
    public void Apply(StockMovementEvent movement) => _applied.Add(movement);

    /// <summary>Value of the position as at the end of <paramref name="asOf"/>.</summary>
    public decimal CloseValue(DateOnly asOf)
        => StockCostingEngine.Compute(_method, _item, _applied, asOf, _fyStartMonth).Value;
}
