using System.Globalization;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Common;

/// <summary>
/// The stock and production COST CALCULATIONS behind the margin report.
///
/// One walk of the company's dated movement history, oldest first, replays how each item's stock value moved —
/// every receipt, every sale taken in FIFO / weighted-average / last-purchase / item-master order, every sales
/// and purchase return, every production (output, and the materials fed in), every opening balance, and every
/// physical count. What remains recorded on a layer when the date runs out is the COST OF CLOSING STOCK; what
/// was taken off the fronts of the layers is the COST OF GOODS SOLD, and so forth.
///
/// ─ <b>Production</b>. Under <see cref="ProductionCostBasis.ActualMaterialCost"/> (the default) a manufacturing
///   journal's materials cost what they really cost when they went in, and its mfg / packing / forwarding /
///   wastage get spread over the units it made. Under <see cref="ProductionCostBasis.JournalRate"/> the
///   journal's own output values are used exactly as keyed.
/// ─ <b>Methods</b>. FIFO consumes layers from the front. Weighted average keeps a stock-wide average of the
///   stock ON HAND and re-prices every unit taken out at that day's average — so a sudden big receipt moves
///   every later sale, which is what AVCO is supposed to do. Last purchase prices everything at the most recent
///   receipt's rate. Item master prices everything at the purchase rate typed on the item, exactly as set up.
/// ─ <b>Returns</b>. A sales return is put back as a layer at its OWN cost (the rate it was sold at is wrong for
///   every month it answers), and its COGS is taken back too, so margin moves to the REAL cost of a sale that
///   came back rather than counting a customer's return as a loss.
///
/// Every suspicious choice is <b>annotated</b> (<see cref="CostSource.Note"/>) so the report can show,
/// line by line, WHY that cost was used.
///
/// Read-only and pure (no domain/EF types in the result). Returns a per-item engine result — see
/// <see cref="ItemFifoResult"/>.
/// </summary>
public static class StockCostingCalculator
{
    /// <param name="stockItemIds">Restrict the result to these items (null/empty = every item). Under material-value
    /// production costing the items they are made from are walked too.</param>
    /// <param name="options">Method and overhead settings. Null reads them from the company (defaults included).</param>
    public static async Task<Dictionary<Guid, ItemFifoResult>> ComputeAsync(
        IApplicationDbContext db, Guid companyId, DateOnly asOfDate, CancellationToken cancellationToken,
        IReadOnlyCollection<Guid>? stockItemIds = null, MarginCostingOptions? options = null)
    {
        options ??= await MarginCostingOptions.ForCompanyAsync(db, companyId, cancellationToken);

        // A null or empty list of items means every item, so no scope is applied.
        var scope = stockItemIds is { Count: > 0 } ? stockItemIds.ToHashSet() : null;

        // A production's raw materials are other stock items — they must be walked too (and reported only for
        // the items that were asked about).
        var walkScope = scope;
        // The scope is widened only under material-value costing. Under journal rates the outputs
        // take their keyed values, so the inputs' costs are never needed.
        if (scope is not null && options.ProductionCost == ProductionCostBasis.ActualMaterialCost)
            walkScope = await WithProductionInputsAsync(db, companyId, asOfDate, scope, cancellationToken);

        var scopeList = walkScope?.ToList();

        var items = await db.StockItems
            .AsNoTracking()
            .Where(s => s.CompanyId == companyId && (scopeList == null || scopeList.Contains(s.Id)))
            .Select(s => new ItemMaster(s.Id, s.OpeningStockQty, s.OpeningStockRate, s.PurchaseRate))
            .ToDictionaryAsync(s => s.Id, cancellationToken);

        // Every posted line that moved stock up to and including the date, read without tracking.
        var rows = await db.Vouchers
            .AsNoTracking()
            .Where(v => v.CompanyId == companyId
                        && v.Status == VoucherStatus.Posted
                        && v.VoucherDate <= asOfDate)
            .SelectMany(v => v.ItemLines
                // With a scope, only the lines of the items in it are read.
                .Where(l => scopeList == null || scopeList.Contains(l.StockItemId)),
                (v, l) => new { v, il = l })
            .Select(x => new Movement(
                x.il.StockItemId,
                x.v.Id,
                x.v.VoucherDate,
                x.v.VoucherNumber,
                x.v.CreatedAtUtc,
                x.v.VoucherType.Category,
                x.v.VoucherType.Name,
                x.il.Quantity,
                x.il.Rate,
                x.il.Amount,
                x.il.IsInward))
            .ToListAsync(cancellationToken);

        var walk = new Walk(options, items);
        // Vouchers are replayed whole, oldest date first, then by creation time, number (ordinal)
        // and id, so every run gives the same order for same-day vouchers and therefore the same
        // FIFO layers and averages.
        foreach (var item in rows
                     .GroupBy(e => e.VoucherId)
                     .OrderBy(g => g.First().VoucherDate)
                     .ThenBy(g => g.First().CreatedAtUtc)
                     .ThenBy(g => g.First().VoucherNumber, StringComparer.Ordinal)
                     .ThenBy(g => g.Key))
            walk.Apply(item.ToList());

        var results = new Dictionary<Guid, ItemFifoResult>();
        foreach (var id in items.Keys)
        {
            // Items pulled in only as production inputs were walked so their costs flow into
            // outputs, but they are left out of the result.
            if (scope is not null && !scope.Contains(id)) continue;
            results[id] = walk.Result(id);
        }
        return results;
    }

    /// <summary>
    /// The component scope, grown to include every item those components are MANUFACTURED FROM — their
    /// makers' raw materials, and theirs in turn. A component's production cost is built from the costs of
    /// its makers' materials, so a walk that dropped those materials would price the component as if
    /// it had been produced out of nothing. The set is closed levelwise: each level's producing stock
    /// journals give the next level's raw inputs, until a level adds nothing new (or ten levels, as a
    /// runaway-nesting guard). Only journals that make an item in the current level are followed — a bought-in
    /// component never grows the scope.
    /// </summary>
    private static async Task<HashSet<Guid>> WithProductionInputsAsync(
        IApplicationDbContext db, Guid companyId, DateOnly asOfDate,
        HashSet<Guid> items, CancellationToken cancellationToken)
    {
        var all = new HashSet<Guid>(items);
        var current = new HashSet<Guid>(items);
        for (var level = 0; level < 10 && current.Count > 0; level++)
        {
            var currentList = current.ToList();
            // Each level keeps only the raw inputs that all.Add accepts, which are the items not
            // seen before. The loop therefore stops when a level adds nothing new, and a cycle
            // among items cannot loop past the ten-level cap.
            current = (await db.Vouchers
                .AsNoTracking()
                .Where(v => v.CompanyId == companyId
                            && v.Status == VoucherStatus.Posted
                            && v.VoucherDate <= asOfDate
                            && v.VoucherType.Category == VoucherCategory.StockJournal
                            && v.ItemLines.Any(il => il.IsInward && currentList.Contains(il.StockItemId)))
                .SelectMany(v => v.ItemLines.Where(il => !il.IsInward).Select(il => il.StockItemId))
                .Distinct()
                .ToListAsync(cancellationToken))
                .Where(all.Add)
                .ToHashSet();
        }
        return all;
    }

    /// <summary>
    /// The keyed amount wins when it is positive; otherwise the value is quantity × rate.
    /// </summary>
    private static decimal LineValue(decimal quantity, decimal rate, decimal amount) =>
        amount > 0m ? amount : quantity * rate;

    /// <summary>The rate a layer enters stock at — from the line's value per unit when it carries one,
    /// otherwise the rate it was quoted at, otherwise the fallback given.</summary>
    private static decimal EffectiveLayerRate(decimal quantity, decimal rate, decimal amount, decimal fallbackRate = 0m) =>
        amount > 0m && quantity > 0m ? amount / quantity : rate > 0m ? rate : fallbackRate;

    private static string Money(decimal value) =>
        "₹" + decimal.Round(value, 2, MidpointRounding.AwayFromZero)
            .ToString("#,##0.00", CultureInfo.InvariantCulture);

    private static string Qty(decimal value) =>
        decimal.Round(value, 3, MidpointRounding.AwayFromZero).ToString("0.###", CultureInfo.InvariantCulture);

    internal static string MethodLabel(MarginCostingMethod method) => method switch
    {
        MarginCostingMethod.WeightedAverage => "weighted average",
        MarginCostingMethod.LastPurchase => "last purchase cost",
        MarginCostingMethod.ItemMasterRate => "item master rate",
        _ => "FIFO"
    };

    private sealed record ItemMaster(
        Guid Id, decimal OpeningStockQty, decimal OpeningStockRate, decimal PurchaseRate);

    private sealed record Movement(
        Guid StockItemId, Guid VoucherId, DateOnly VoucherDate, string VoucherNumber, DateTimeOffset CreatedAtUtc,
        VoucherCategory Category, string TypeName, decimal Quantity, decimal Rate, decimal Amount, bool IsInward);

    private sealed class Walk
    {
        private readonly MarginCostingOptions _options;
        private readonly Dictionary<Guid, ItemMaster> _masters;
        private readonly Dictionary<Guid, ItemState> _states = [];

        public Walk(MarginCostingOptions options, Dictionary<Guid, ItemMaster> masters)
        {
            _options = options;
            _masters = masters;
        }

        private ItemState State(Guid itemId)
        {
            if (_states.TryGetValue(itemId, out var state)) return state;

            _masters.TryGetValue(itemId, out var master);
            // An item with no master row starts with zero rates and no opening layer.
            state = new ItemState(master ?? new ItemMaster(itemId, 0m, 0m, 0m));
            _states[itemId] = state;
            return state;
        }

        public ItemFifoResult Result(Guid itemId)
        {
            var state = State(itemId);
            // Only layers at or after the cursor that still hold quantity make up closing stock.
            var snapshots = state.Layers
                .Skip(state.Cursor)
                .Where(l => l.Quantity > 0m)
                .Select(l => new StockLayerSnapshot(l.ReceivedDate, l.Quantity, l.Rate))
                .ToList();
            return new ItemFifoResult(itemId, state.CogsEvents, snapshots);
        }

        public void Apply(List<Movement> lines)
        {
            // A voucher's lines are treated as one production only when its first line is a stock
            // journal and material-value costing is on; otherwise each line is costed on its own.
            if (lines[0].Category == VoucherCategory.StockJournal
                && _options.ProductionCost == ProductionCostBasis.ActualMaterialCost)
                ApplyProduction(lines);
            else
                foreach (var line in lines) ApplyOne(line);
        }

        private void ApplyOne(Movement ev)
        {
            var state = State(ev.StockItemId);

            switch (ev.Category)
            {
                case VoucherCategory.Purchase:
                {
                    var rate = EffectiveLayerRate(ev.Quantity, ev.Rate, ev.Amount);
                    state.Receive(ev, rate, isPurchaseOrProduction: true);
                    break;
                }
                case VoucherCategory.StockJournal when ev.IsInward:
                {
                    var added = EffectiveLayerRate(ev.Quantity, ev.Rate, ev.Amount);
                    state.Receive(ev, added, isPurchaseOrProduction: true,
                        note: $"Produced on {ev.VoucherNumber} at the rate saved on the manufacturing journal ({Money(added)} per unit).");
                    break;
                }
                case VoucherCategory.StockJournal:
                {
                    // JournalRates: a material moved out leaves stock under the company's costing method.
                    state.Issue(ev.Quantity, _options.Method, ev.VoucherDate, out _);
                    break;
                }
                case VoucherCategory.Sales or VoucherCategory.DeliveryNote:
                {
                    var cost = state.Issue(ev.Quantity, _options.Method, ev.VoucherDate, out var sources);
                    state.CogsEvents.Add(new CogsEvent(ev.StockItemId, ev.VoucherId, ev.VoucherDate, ev.VoucherNumber, ev.Category,
                        ev.Quantity, ev.Amount, cost, sources));
                    break;
                }
                case VoucherCategory.DebitNote:
                    state.PurchaseReturn(ev.Quantity, LineValue(ev.Quantity, ev.Rate, ev.Amount));
                    break;
                case VoucherCategory.CreditNote:
                {
                    // Put back at what it really cost the company, and its COGS taken back too — so a customer's
                    // return is NOT counted as a loss on that sale.
                    var cost = state.ReturnRate(_options.Method);
                    state.SalesReturn(ev, cost);
                    var announce = new CostSource(ev.VoucherId, ev.VoucherDate, ev.VoucherNumber, ev.Category, ev.Quantity, cost, ev.TypeName,
                        $"Sales return taken back into stock at cost ({Money(cost)} per unit), not at the refunded price.");
                    // The reversal costs quantity × rate, which is the same value the return layer
                    // is given.
                    state.CogsEvents.Add(new CogsEvent(ev.StockItemId, ev.VoucherId, ev.VoucherDate, ev.VoucherNumber, ev.Category,
                        -ev.Quantity, -ev.Amount, -(ev.Quantity * cost), [announce]));
                    break;
                }
                case VoucherCategory.ManufacturingJournal:
                    if (ev.IsInward)
                    {
                        // Transfers and delivery returns with no value of their own fall back to
                        // the item's last known rate, so they never enter stock free. They do not
                        // count as purchases for last-purchase costing.
                        var rate = EffectiveLayerRate(ev.Quantity, ev.Rate, ev.Amount, state.LastKnownRate);
                        state.Receive(ev, rate, isPurchaseOrProduction: false);
                    }
                    else
                    {
                        state.Issue(ev.Quantity, _options.Method, ev.VoucherDate, out _);
                    }
                    break;
                case VoucherCategory.PhysicalStock:
                    state.Count(ev);
                    break;
            }
        }

        /// <summary>
        /// One manufacturing journal, costed as a TRANSFORMATION: the outputs are worth what the
        /// inputs cost, plus mfg / packing / forwarding / wastage, plus anything a by-product is credited at,
        /// all spread over the units of output by what each output's journal line says it is worth.
        ///
        /// All inputs are taken out of stock before any output is put in, so a journal that both takes an
        /// item and makes it under different lines is costed against the stock as it stood, not against its
        /// own output. When the materials cost exactly what the journal priced them at, each output is
        /// re-stocked at exactly the value the journal keyed.
        /// </summary>
        private void ApplyProduction(List<Movement> lines)
        {
            var inputs = lines.Where(l => !l.IsInward).ToList();
            var outputs = lines.Where(l => l.IsInward).ToList();

            var materialCost = 0m;
            var notes = new List<string>();
            // All inputs are issued before any output is received, so an item that is both taken
            // and made on one journal is costed from the stock it had beforehand.
            foreach (var input in inputs)
            {
                var state = State(input.StockItemId);
                var cost = state.Issue(input.Quantity, _options.Method, input.VoucherDate, out _);
                materialCost += cost;
                notes.Add(Qty(input.Quantity) + " x " + Money(input.Quantity > 0m ? cost / input.Quantity : 0m));
            }

            var inputValue = inputs.Sum(m => LineValue(m.Quantity, m.Rate, m.Amount));
            var outputValue = outputs.Sum(m => LineValue(m.Quantity, m.Rate, m.Amount));

            // This is whatever the journal keyed beyond its materials. For example, inputs keyed
            // at 1,000 and outputs at 1,150 give +150, which is added on top of what the materials
            // really cost.
            var adjustment = outputValue - inputValue;   // overheads added, by-products and cost-to-cost decreases

            // Never below zero; with no materials recorded the journal's own output value is used.
            var basis = inputs.Count == 0 ? outputValue : Math.Max(0m, materialCost + adjustment);
            var outputQty = outputs.Sum(m => m.Quantity);
            var method = MethodLabel(_options.Method);

            foreach (var output in outputs)
            {
                var value = LineValue(output.Quantity, output.Rate, output.Amount);
                // Outputs share the basis by keyed value. For example, with outputs keyed at 300
                // and 100, the first takes 75%. If no value was keyed the share falls back to
                // quantity, and if there is no quantity it is zero.
                var share = outputValue > 0m ? value / outputValue
                    : outputQty > 0m ? output.Quantity / outputQty : 0m;
                var totalCost = basis * share;
                var rate = output.Quantity > 0m ? totalCost / output.Quantity : 0m;

                var note = inputs.Count == 0
                    ? $"Produced on {output.VoucherNumber}: no materials recorded, so the journal's own value ({Money(value)}) is used."
                    : $"Produced on {output.VoucherNumber}: materials actually cost {Money(materialCost)} ({method})"
                      + (adjustment != 0m ? $" {(adjustment > 0m ? "+" : "-")} overheads / by-product adjustment {Money(Math.Abs(adjustment))}" : string.Empty)
                      + (outputs.Count > 1 ? $", {decimal.Round(share * 100m, 2, MidpointRounding.AwayFromZero)}% of it to this item" : string.Empty)
                      + $" = {Money(totalCost)} for {Qty(output.Quantity)} units ({Money(rate)} each)."
                      + (inputValue > 0m && Math.Abs(inputValue - materialCost) >= 0.01m
                          ? $" The journal itself had priced the materials at {Money(inputValue)}."
                          : string.Empty);

                State(output.StockItemId).Receive(output, rate, isPurchaseOrProduction: true, note: note);
            }
        }
    }

    private sealed class ItemState
    {
        private readonly decimal _baseRate;   // opening stock rate, else the item master purchase rate
        private readonly decimal _masterRate; // the item master purchase rate, as typed

        public int Cursor;
        public decimal LastKnownRate;
        private decimal _avgQty;              // stock-wide, for weighted average
        private decimal _avgValue;
        private decimal _lastAvgRate;         // kept when stock runs right down, so the next sale is not free
        private decimal _lastReceiptRate;     // latest purchase / production, for LastPurchaseCost
        private Movement? _lastReceipt;       // that receipt, for the audit trail
        public readonly List<LayerState> Layers = [];
        public readonly List<CogsEvent> CogsEvents = [];

        public ItemState(ItemMaster master)
        {
            // Item-master costing prefers the typed purchase rate, then the opening rate. The base
            // rate prefers the opening rate, then the purchase rate.
            _masterRate = master.PurchaseRate > 0m ? master.PurchaseRate
                : master.OpeningStockRate > 0m ? master.OpeningStockRate : 0m;
            _baseRate = master.OpeningStockRate > 0m ? master.OpeningStockRate : master.PurchaseRate;
            LastKnownRate = _baseRate;
            _lastAvgRate = _baseRate;

            // Opening stock from the item master becomes the first layer, dated at the minimum
            // date so it is always consumed first.
            if (master.OpeningStockQty > 0m)
            {
                Layers.Add(new LayerState
                {
                    ReceivedDate = DateOnly.MinValue,
                    Quantity = master.OpeningStockQty,
                    Rate = _baseRate,
                    SourceVoucherNumber = "Opening Balance",
                    Note = "Opening stock at " + Money(_baseRate) + " per unit."
                });
                _avgQty = master.OpeningStockQty;
                _avgValue = master.OpeningStockQty * _baseRate;
            }
        }

        /// <summary>
        /// When there is no quantity or value on hand, the last retained average is used, so a sale
        /// into empty stock is never costed at zero.
        /// </summary>
        private decimal AverageRate => _avgQty > 0m && _avgValue > 0m ? _avgValue / _avgQty : _lastAvgRate;

        public void Receive(Movement ev, decimal rate, bool isPurchaseOrProduction, string? note = null)
        {
            if (ev.Quantity > 0m)
            {
                Layers.Add(new LayerState
                {
                    ReceivedDate = ev.VoucherDate,
                    Quantity = ev.Quantity,
                    Rate = rate,
                    SourceVoucherId = ev.VoucherId,
                    SourceVoucherNumber = ev.VoucherNumber,
                    SourceCategory = ev.Category,
                    SourceTypeName = ev.TypeName,
                    Note = note
                });
            }

            // Only a positive rate updates the last known rate, so a zero-valued receipt cannot
            // wipe out the fallback.
            if (rate > 0m) LastKnownRate = rate;

            AddToAverage(ev.Quantity, ev.Quantity * rate);

            // Only purchases, production and opening balances with a positive rate feed
            // last-purchase costing.
            if (isPurchaseOrProduction && rate > 0m)
            {
                _lastReceiptRate = rate;
                _lastReceipt = ev;
            }
        }

        public void SalesReturn(Movement ev, decimal rate)
        {
            if (ev.Quantity > 0m)
            {
                Layers.Add(new LayerState
                {
                    ReceivedDate = ev.VoucherDate,
                    Quantity = ev.Quantity,
                    Rate = rate,
                    SourceVoucherId = ev.VoucherId,
                    SourceVoucherNumber = ev.VoucherNumber,
                    SourceCategory = ev.Category,
                    SourceTypeName = ev.TypeName,
                    Note = "Returned by a customer - back in stock at cost."
                });
            }

            AddToAverage(ev.Quantity, ev.Quantity * rate);
        }

        /// <summary>What a returned quantity is worth — at the SAME cost it would be costed at on the way out.</summary>
        public decimal ReturnRate(MarginCostingMethod method) => method switch
        {
            MarginCostingMethod.WeightedAverage => AverageRate,
            MarginCostingMethod.LastPurchase => _lastReceiptRate > 0m ? _lastReceiptRate : _baseRate,
            MarginCostingMethod.ItemMasterRate => _masterRate > 0m ? _masterRate : LastKnownRate,
            _ => LastKnownRate
        };

        private void AddToAverage(decimal qty, decimal value)
        {
            if (qty <= 0m) return;
            // A negative running quantity, caused by issuing more than was received, is reset
            // before a receipt, so the new stock is averaged from zero rather than netted against
            // the shortfall.
            if (_avgQty < 0m) { _avgQty = 0m; _avgValue = 0m; }
            _avgQty += qty;
            _avgValue += value;
            if (_avgQty > 0m && _avgValue > 0m) _lastAvgRate = _avgValue / _avgQty;
        }

        private void TakeFromAverage(decimal qty, decimal value)
        {
            if (qty <= 0m) return;

            // Retain the average at the point the stock ran out, in case the next receipt is very late.
            if (_avgQty > 0m && _avgValue > 0m) _lastAvgRate = _avgValue / _avgQty;

            _avgQty -= qty;
            // Once the quantity reaches zero or goes below it, the value is cleared. While stock
            // remains, the value is kept from going negative.
            _avgValue = _avgQty > 0m ? Math.Max(0m, _avgValue - value) : 0m;
        }

        /// <summary>
        /// A quantity sold or issued, costed under the company's method. FIFO consumes layers; weighted average
        /// re-prices it at the current average and takes it out at THAT value; last-purchase and item-master
        /// prices ignore the layers for the cost and just follow their own single rate.
        ///
        /// Whatever the method, the quantity ALWAYS leaves the layers, so a later FIFO sale still costs the
        /// right stock — under average those layer values are notional, under FIFO they are the truth.
        /// </summary>
        public decimal Issue(decimal quantity, MarginCostingMethod method, DateOnly date, out List<CostSource> sources)
        {
            // The average is captured before the FIFO consumption and the average relief, so the
            // issue is priced at the average as it stood before this quantity left.
            var averageRate = AverageRate;
            var avgQty = _avgQty;
            var avgValue = _avgValue;

            // Layers are consumed under every method, so the closing-stock layers always shrink by
            // the quantity issued, whatever method priced it.
            var fifoCost = ConsumeFifo(quantity, out sources);

            decimal cost;
            switch (method)
            {
                case MarginCostingMethod.WeightedAverage:
                    cost = quantity * averageRate;
                    sources = [new CostSource(null, date, "Weighted average cost", null, quantity, averageRate, null,
                        avgQty > 0m && avgValue > 0m
                            ? $"Average cost of the {Qty(avgQty)} units in stock on {date:dd-MMM-yyyy}: {Money(avgValue)} / {Qty(avgQty)} = {Money(averageRate)} per unit."
                            : $"No stock on hand to average - the last average cost known ({Money(averageRate)}) is used.")];
                    break;
                case MarginCostingMethod.LastPurchase:
                    var purchaseRate = _lastReceiptRate > 0m ? _lastReceiptRate : _baseRate;
                    cost = quantity * purchaseRate;
                    sources =
                    [
                        _lastReceipt is null
                            ? new CostSource(null, DateOnly.MinValue, "Opening / item master rate", null, quantity, purchaseRate, null,
                                "No purchase or production recorded yet - the opening stock rate (else the item master purchase rate) is used.")
                            : new CostSource(_lastReceipt.VoucherId, _lastReceipt.VoucherDate, _lastReceipt.VoucherNumber, _lastReceipt.Category, quantity, purchaseRate, _lastReceipt.TypeName,
                                $"Rate of the latest {(_lastReceipt.Category == VoucherCategory.StockJournal ? "production" : "purchase")} on or before the sale ({_lastReceipt.VoucherNumber}, {_lastReceipt.VoucherDate:dd-MMM-yyyy}).")
                    ];
                    break;
                case MarginCostingMethod.ItemMasterRate:
                    if (_masterRate > 0m)
                    {
                        cost = quantity * _masterRate;
                        sources = [new CostSource(null, DateOnly.MinValue, "Item master purchase rate", null, quantity, _masterRate, null,
                            "The purchase rate typed in the stock item master - a planning figure, not what this stock really cost.")];
                    }
                    else
                    {
                        cost = fifoCost;
                        sources.Insert(0, new CostSource(null, DateOnly.MinValue, "No item master purchase rate", null, 0m, 0m, null,
                            "The item master has no purchase rate, so the real FIFO cost below is used instead."));
                    }
                    break;
                default:
                    cost = fifoCost;
                    break;
            }

            // The running average is always relieved at the average rate, whatever method priced the issue.
            TakeFromAverage(quantity, quantity * averageRate);

            return cost;
        }

        public void PurchaseReturn(decimal quantity, decimal value)
        {
            ConsumeFifo(quantity, out _);
            TakeFromAverage(quantity, value);
        }

        /// <summary>A physical count adjusts what the books said, in either direction.</summary>
        public void Count(Movement ev)
        {
            var onHand = 0m;
            for (var i = Cursor; i < Layers.Count; i++) onHand += Layers[i].Quantity;

            // The count sets stock to the counted figure. For example, 8 on hand and a count of 10
            // adds a layer of 2, while a count of 5 consumes 3.
            var difference = ev.Quantity - onHand;

            if (difference > 0m)
            {
                Layers.Add(new LayerState
                {
                    ReceivedDate = ev.VoucherDate,
                    Quantity = difference,
                    Rate = LastKnownRate,
                    SourceVoucherId = ev.VoucherId,
                    SourceVoucherNumber = ev.VoucherNumber,
                    SourceCategory = ev.Category,
                    SourceTypeName = ev.TypeName,
                    Note = "Surplus found on a physical stock count, carried at the last known cost."
                });
                // The surplus layer is priced at the last known rate, but the average grows at its
                // own current rate, so a count changes the quantity without moving the average
                // rate.
                AddToAverage(difference, difference * AverageRate);
            }
            else if (difference < 0m)
            {
                var averageRate = AverageRate;
                ConsumeFifo(-difference, out _);
                TakeFromAverage(-difference, -difference * averageRate);
            }
        }

        private decimal ConsumeFifo(decimal quantity, out List<CostSource> sources)
        {
            var remaining = quantity;
            var cost = 0m;
            sources = [];

            while (remaining > 0m && Cursor < Layers.Count)
            {
                var layer = Layers[Cursor];

                // Zero-quantity layers are skipped by moving the cursor past them, so the walk
                // never stalls on an emptied layer.
                if (layer.Quantity <= 0m)
                {
                    Cursor++;
                    continue;
                }

                var take = Math.Min(layer.Quantity, remaining);
                cost += take * layer.Rate;
                sources.Add(new CostSource(layer.SourceVoucherId, layer.ReceivedDate, layer.SourceVoucherNumber, layer.SourceCategory, take, layer.Rate, layer.SourceTypeName, layer.Note));

                layer.Quantity -= take;
                remaining -= take;

                if (layer.Rate > 0m) LastKnownRate = layer.Rate;
                // The cursor moves only when a layer is emptied, so a partly used layer stays at
                // the front for the next issue.
                if (layer.Quantity <= 0m) Cursor++;
            }

            // Movements to an item with NO recorded receipt (data drift, an opening never entered) are valued at the
            // last known rate so the report still lines up with the stock value.
            if (remaining > 0m)
            {
                cost += remaining * LastKnownRate;
                sources.Add(new CostSource(null, DateOnly.MinValue, "(no recorded receipt - costed at last known rate)", null, remaining, LastKnownRate, null,
                    "More was sold than was ever recorded as received (opening stock, purchases, production), so the last known cost is used for the shortfall."));
            }

            return cost;
        }
    }

    private sealed class LayerState
    {
        public DateOnly ReceivedDate;
        public decimal Quantity;
        public decimal Rate;
        public Guid? SourceVoucherId;
        public string SourceVoucherNumber = "";
        public VoucherCategory? SourceCategory;
        public string? SourceTypeName;
        public string? Note;
    }
}
