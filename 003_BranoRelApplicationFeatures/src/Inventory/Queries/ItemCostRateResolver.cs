using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Inventory.Queries;

/// <summary>The rate engine: one rate for an item, shared by the vouchers and the rate pages.
/// Chain: manufacturing cost in the period → purchase rate (net of returns) in the period →
/// last manufacturing cost before the period → BOM material cost → last purchase rate.
/// Quantities and amounts are taken without sign.</summary>
public static class ItemCostRateResolver
{
    private static readonly VoucherCategory[] ProductionCategories =
        { VoucherCategory.ManufacturingJournal, VoucherCategory.StockJournal };

    /// <summary>The rate for one item over an optional period. Loads the item's posted
    /// purchase, return and production vouchers up to the period's end in one query and
    /// works on them in memory; the BOM material cost is worked out alongside.</summary>
    public static async Task<ItemCostRate> ResolveAsync(IApplicationDbContext db, Guid companyId,
        StockItem item, DateOnly? from, DateOnly? to, CancellationToken ct)
    {
        // With no end date every posted voucher counts, and the BOM component rates use all
        // history as well.
        var upTo = to ?? DateOnly.MaxValue;
        // A voucher is loaded with all its lines, not just this item's lines, because production
        // batches need their input lines to be valued.
        var rows = await db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == companyId && v.Status == VoucherStatus.Posted
                     && v.VoucherDate <= upTo
                     && (v.VoucherType!.Category == VoucherCategory.Purchase
                         || v.VoucherType!.Category == VoucherCategory.DebitNote
                         || v.VoucherType!.Category == VoucherCategory.ManufacturingJournal
                         || v.VoucherType!.Category == VoucherCategory.StockJournal)
                     && v.ItemLines.Any(il => il.StockItemId == item.Id))
            .Select(v => new
            {
                v.Id, v.VoucherDate, v.CreatedAtUtc, Category = v.VoucherType!.Category,
                Lines = v.ItemLines
                    .Select(il => new { il.StockItemId, il.IsInward, il.Quantity, il.Amount }).ToList()
            })
            .ToListAsync(ct);
        var vouchers = rows.Select(v => (v.Id, Date: v.VoucherDate, Created: v.CreatedAtUtc, v.Category,
            Lines: v.Lines.Select(l => new Line(v.Id, v.VoucherDate, v.CreatedAtUtc, v.Category,
                l.StockItemId, l.IsInward, l.Quantity, l.Amount)).ToList())).ToList();
        // With no start date every loaded voucher is in the window. The end bound is already
        // applied in the query through upTo.
        bool InWindow(DateOnly d) => !from.HasValue || d >= from;

        // Production batches: the item comes in as output while other items go out as input.
        // When the output lines carry no value and are the only inward lines, the batch is
        // valued at its inputs.
        var batches = new List<(DateOnly Date, DateTimeOffset Created, decimal Qty, decimal Amt)>();
        foreach (var v in vouchers.Where(v => ProductionCategories.Contains(v.Category)))
        {
            var outputs = v.Lines.Where(l => l.StockItemId == item.Id && l.IsInward && l.Quantity != 0).ToList();
            // An input line of the item itself is excluded, so a batch that only consumes the item
            // is not counted as producing it.
            var inputs = v.Lines.Where(l => !l.IsInward && l.StockItemId != item.Id).ToList();
            // Batches with no output of this item, or with no input, are skipped. A receipt that
            // consumes nothing gives no manufacturing cost.
            if (outputs.Count == 0 || inputs.Count == 0) continue;
            var qty = outputs.Sum(l => Math.Abs(l.Quantity));
            var amt = outputs.Sum(l => Math.Abs(l.Amount));
            // Zero-valued output lines take the value of their inputs only when nothing else comes
            // in, so by-products are not folded into this item's value. Example: inputs worth 500
            // and a single output of 10 with no amount give a batch of 10 at 500, a rate of 50.
            if (amt <= 0 && v.Lines.Count(l => l.IsInward) == outputs.Count)
                amt = inputs.Sum(l => Math.Abs(l.Amount));
            if (amt > 0) batches.Add((v.Date, v.Created, qty, amt));
        }
        var tradeLines = vouchers
            .Where(v => v.Category is VoucherCategory.Purchase or VoucherCategory.DebitNote)
            .SelectMany(v => v.Lines.Where(l => l.StockItemId == item.Id && l.Quantity != 0)).ToList();

        var bom = await DefaultBomAsync(db, companyId, item.Id, ct);
        decimal? materialRate = bom is null ? null : await MaterialCostRateAsync(db, companyId, bom, upTo, ct);
        // An item counts as manufactured if it has a BOM or any batch, even an old one. Such an
        // item never falls back to its last purchase price, and steps 3 and 4 end in a zero rate
        // instead.
        var isManufactured = bom is not null || batches.Count > 0;
        var suffix = from.HasValue ? " (period)" : string.Empty;

        // 1. Manufacturing cost: weighted average of the batches in the window.
        var windowBatches = batches.Where(p => InWindow(p.Date)).ToList();
        if (windowBatches.Sum(p => p.Qty) > 0)
            return new ItemCostRate(Round(windowBatches.Sum(p => p.Amt) / windowBatches.Sum(p => p.Qty)),
                "Manufacturing cost" + suffix, true, materialRate);

        // 2. Purchase rate: weighted average over the window, net of purchase returns when
        //    that still leaves quantity and value.
        var windowLines = tradeLines.Where(l => InWindow(l.Date)).ToList();
        var purchaseQty = windowLines.Where(l => l.Category == VoucherCategory.Purchase).Sum(l => Math.Abs(l.Quantity));
        var purchaseAmt = windowLines.Where(l => l.Category == VoucherCategory.Purchase).Sum(l => Math.Abs(l.Amount));
        var returnQty = windowLines.Where(l => l.Category == VoucherCategory.DebitNote).Sum(l => Math.Abs(l.Quantity));
        var returnAmt = windowLines.Where(l => l.Category == VoucherCategory.DebitNote).Sum(l => Math.Abs(l.Amount));
        if (purchaseQty > 0)
            return new ItemCostRate(Round(purchaseQty - returnQty > 0 && purchaseAmt - returnAmt > 0
                    ? (purchaseAmt - returnAmt) / (purchaseQty - returnQty)
                    : purchaseAmt / purchaseQty),
                "Purchase rate" + suffix, isManufactured, materialRate);

        if (isManufactured)
        {
            // 3. Last manufacturing cost: the latest batch day before the window.
            var lastDate = batches.Where(p => !InWindow(p.Date)).Select(p => (DateOnly?)p.Date).Max();
            if (lastDate is { } d)
            {
                // Every batch on that day is averaged together. Batches are only kept when amt >
                // 0, and outputs have non-zero quantity, so the divisor is positive.
                var day = batches.Where(p => p.Date == d).ToList();
                return new ItemCostRate(Round(day.Sum(p => p.Amt) / day.Sum(p => p.Qty)),
                    $"Last manufacturing cost, {d:dd-MMM-yyyy}", true, materialRate);
            }
            // 4. Material cost from the BOM.
            if (materialRate > 0)
                return new ItemCostRate(materialRate.Value, $"Material cost (BOM {bom!.Name})", true, materialRate);
            return new ItemCostRate(0, bom is null ? "No manufacturing cost yet" : "No component rates in the BOM",
                true, materialRate);
        }

        // 5. Last purchase rate, regardless of the window.
        var last = tradeLines.Where(l => l.Category == VoucherCategory.Purchase && l.Amount != 0)
            .OrderByDescending(l => l.Date).ThenByDescending(l => l.Created).FirstOrDefault();
        // Only lines with an amount are picked, but the quantity comes from lines filtered on
        // Quantity != 0, so the division has a non-zero divisor.
        return last is not null
            ? new ItemCostRate(Round(Math.Abs(last.Amount) / Math.Abs(last.Quantity)),
                $"Last purchase, {last.Date:dd-MMM-yyyy}", false, null)
            : new ItemCostRate(0, "No purchase yet", false, null);
    }

    /// <summary>
    /// Every returned rate is rounded to 2 places, with midpoints rounded away from zero. For
    /// example, 12.345 becomes 12.35.
    /// </summary>
    private static decimal Round(decimal v) => decimal.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>One voucher line, detached from EF so the rate engine works over plain data.</summary>
    private sealed record Line(Guid VoucherId, DateOnly Date, DateTimeOffset Created,
        VoucherCategory Category, Guid StockItemId, bool IsInward, decimal Quantity, decimal Amount);

    /// <summary>The item's default BOM (the one marked default, else the first by name),
    /// with components loaded; null when the item has none.</summary>
    private static async Task<BillOfMaterial?> DefaultBomAsync(IApplicationDbContext db,
        Guid companyId, Guid itemId, CancellationToken ct) =>
        await db.BillOfMaterials.AsNoTracking().Include(b => b.Components)
            .Where(b => b.CompanyId == companyId && b.StockItemId == itemId && b.OutputQuantity > 0)
            .OrderByDescending(b => b.IsDefault).ThenBy(b => b.Name)
            .FirstOrDefaultAsync(ct);

    /// <summary>One BOM's material cost per output unit: Σ(component qty × the component's
    /// latest inward rate, purchases before production, else its master purchase rate, else
    /// its opening rate) ÷ output qty. Null when no component carries any rate.</summary>
    private static async Task<decimal?> MaterialCostRateAsync(IApplicationDbContext db, Guid companyId,
        BillOfMaterial bom, DateOnly upTo, CancellationToken ct)
    {
        var ids = bom.Components.Select(c => c.ComponentStockItemId).Distinct().ToList();
        if (ids.Count == 0) return null;
        // Only purchase and manufacturing vouchers feed component rates. Lines with no quantity or
        // no amount are dropped in the query, so the rate division below is never by zero.
        var vouchers = await db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == companyId && v.Status == VoucherStatus.Posted
                     && v.VoucherDate <= upTo
                     && (v.VoucherType!.Category == VoucherCategory.Purchase
                         || v.VoucherType!.Category == VoucherCategory.ManufacturingJournal))
            .Select(v => new
            {
                v.VoucherDate, v.CreatedAtUtc, Category = v.VoucherType!.Category,
                Lines = v.ItemLines
                    .Where(il => ids.Contains(il.StockItemId) && il.IsInward && il.Quantity != 0 && il.Amount != 0)
                    .Select(il => new { il.StockItemId, il.Quantity, il.Amount }).ToList()
            })
            .ToListAsync(ct);
        var lines = vouchers.SelectMany(v => v.Lines.Select(l => (Date: v.VoucherDate, Created: v.CreatedAtUtc,
            v.Category, l.StockItemId, Rate: Math.Abs(l.Amount) / Math.Abs(l.Quantity)))).ToList();
        var masters = await db.StockItems.AsNoTracking()
            .Where(s => ids.Contains(s.Id))
            .Select(s => new { s.Id, s.PurchaseRate, s.OpeningStockRate })
            .ToDictionaryAsync(s => s.Id, ct);
        decimal ComponentRate(Guid id)
        {
            // Purchase lines sort ahead of production lines, and the latest date wins within each
            // group. A component that was ever purchased therefore takes its newest purchase rate,
            // even when a newer production rate exists.
            var latest = lines.Where(l => l.StockItemId == id)
                .OrderBy(l => l.Category == VoucherCategory.Purchase ? 0 : 1)
                .ThenByDescending(l => l.Date).ThenByDescending(l => l.Created)
                .FirstOrDefault();
            // With no matching line, the default tuple has Rate 0, so the code drops through to
            // the item master.
            if (latest.Rate > 0) return latest.Rate;
            if (!masters.TryGetValue(id, out var master)) return 0;
            return master.PurchaseRate > 0 ? master.PurchaseRate : master.OpeningStockRate;
        }
        decimal total = 0; var hasAny = false;
        foreach (var c in bom.Components)
        {
            // A component listed twice adds its quantity twice at the same rate.
            var r = ComponentRate(c.ComponentStockItemId); if (r > 0) hasAny = true; total += c.Quantity * r;
        }
        // hasAny means at least one component had a rate. Components with no rate still add zero
        // to the total, so a partly priced BOM gives a low rate rather than null. OutputQuantity
        // is above zero because DefaultBomAsync filters on it.
        return !hasAny ? null : Round(total / bom.OutputQuantity);
    }
}
