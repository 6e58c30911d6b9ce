namespace ElraTro.Desktop.Core.Orders;

/// <summary>One line of the quick-order pad.</summary>
public sealed record QuickOrderRow(
    System.Guid StockItemId,
    decimal Quantity,
    decimal Rate,
    QuickRateSource Source,
    bool Manual = false);

/// <summary>The item switcher and the billing pad as one page: items are searched, added and priced
/// while the order being built stays in view.</summary>
public static class QuickOrder
{
    /// <summary>
    /// Money is kept to two places, with halves rounded away from zero, so 2.345 becomes 2.35.
    /// </summary>
    private static decimal R2(decimal v) => decimal.Round(v, 2, System.MidpointRounding.AwayFromZero);
    /// <summary>
    /// Quantities are kept to three places, so 1.0005 becomes 1.001.
    /// </summary>
    private static decimal R3(decimal v) => decimal.Round(v, 3, System.MidpointRounding.AwayFromZero);

    // The order in which rates are trusted: the price list first, then the last billed rate,
    // then the item's standard sales rate.

    public static (decimal Rate, QuickRateSource Source) RateFor(QuickOrderItem? item, QuickOrderPricing? pricing)
    {
        if (item is null) return (0m, QuickRateSource.None);

        // A price-list rate of zero or less is passed over, so a blank list entry falls through to
        // the last billed rate.
        if (pricing?.ItemRates is { } itemRates && itemRates.TryGetValue(item.Id, out var listed) && listed > 0)
            return (listed, QuickRateSource.PriceList);

        if (pricing?.LastBilledRates is { } lastRates && lastRates.TryGetValue(item.Id, out var billed) && billed > 0)
            return (billed, QuickRateSource.LastBilled);

        // With no positive rate anywhere the row is priced at 0 and marked None rather than
        // failing.
        return item.SalesRate > 0 ? (item.SalesRate, QuickRateSource.Standard) : (0m, QuickRateSource.None);
    }

    public static List<QuickOrderRow> AddItem(IReadOnlyList<QuickOrderRow> rows, QuickOrderItem item, QuickOrderPricing? pricing)
    {
        var list = rows.ToList();
        // An item already on the pad gets one more unit and keeps its rate, so a second scan never
        // reprices it.
        var at = list.FindIndex(r => r.StockItemId == item.Id);
        if (at >= 0)
        {
            list[at] = list[at] with { Quantity = R3(list[at].Quantity + 1m) };
            return list;
        }
        var (rate, source) = RateFor(item, pricing);
        // A new item goes to the top so the latest addition is always in view.
        list.Insert(0, new QuickOrderRow(item.Id, 1m, rate, source));
        return list;
    }

    public static List<QuickOrderRow> SetQuantity(IReadOnlyList<QuickOrderRow> rows, Guid itemId, decimal quantity)
    {
        var q = R3(quantity);
        // A quantity that rounds to zero or below removes the row, so 0.0004 deletes the line.
        if (q <= 0) return rows.Where(r => r.StockItemId != itemId).ToList();
        return rows.Select(r => r.StockItemId == itemId ? r with { Quantity = q } : r).ToList();
    }

    /// <summary>A typed rate is the operator's — it sticks until they clear it (repricing after a
    /// price-list load does not overwrite it).</summary>
    public static List<QuickOrderRow> SetRate(IReadOnlyList<QuickOrderRow> rows, Guid itemId, decimal rate)
    {
        // A zero or negative rate is stored as 0 but still marked manual, so repricing leaves it
        // at 0.
        var r2 = rate > 0 ? R2(rate) : 0m;
        return rows.Select(r => r.StockItemId == itemId
            ? r with { Rate = r2, Manual = true, Source = r2 > 0 ? r.Source : QuickRateSource.None }
            : r).ToList();
    }

    /// <summary>Put the auto rates back to what the pricing says — after a price list or the party
    /// loads. Rows the operator typed by hand are left alone.</summary>
    public static List<QuickOrderRow> Reprice(IReadOnlyList<QuickOrderRow> rows, IEnumerable<QuickOrderItem> items, QuickOrderPricing? pricing)
    {
        // ToDictionary throws on a duplicate item id, so items must be unique.
        var byId = items.ToDictionary(i => i.Id);
        return rows.Select(r =>
        {
            if (r.Manual) return r;
            // A row whose item is missing from items is repriced to 0 with source None.
            var (rate, source) = RateFor(byId.GetValueOrDefault(r.StockItemId), pricing);
            return r with { Rate = rate, Source = source };
        }).ToList();
    }

    public static decimal LineAmount(QuickOrderRow r) => R2(r.Quantity * r.Rate);

    /// <summary>Pre-tax amount, GST and the grand total for the pad, with the line count and the
    /// total quantity.</summary>
    public static (decimal Taxable, decimal Gst, decimal Total, int Lines, decimal Qty) Totals(
        IReadOnlyList<QuickOrderRow> rows, IEnumerable<QuickOrderItem> items)
    {
        var byId = items.ToDictionary(i => i.Id);
        decimal taxable = 0m, gst = 0m;
        foreach (var r in rows)
        {
            var amount = LineAmount(r);
            taxable += amount;
            // GST is rounded per line before summing, so two lines of 0.005 tax give 0.02, not
            // 0.01.
            if (byId.GetValueOrDefault(r.StockItemId)?.GstRatePercent is { } pct && pct > 0)
                gst += R2(amount * pct / 100m);
        }
        taxable = R2(taxable);
        gst = R2(gst);
        // Lines counts rows, not distinct quantities; the total quantity is rounded to three
        // places.
        return (taxable, gst, R2(taxable + gst), rows.Count, R3(rows.Sum(r => r.Quantity)));
    }

    /// <summary>The item switcher: every ACTIVE item matching the text — name, part number,
    /// barcode or an alias — name-starts first, capped at `limit` so typing a letter does not
    /// hand back the whole catalogue.</summary>
    public static List<QuickOrderItem> Search(IEnumerable<QuickOrderItem> items, string? query, int limit = 40)
    {
        var q = (query ?? string.Empty).Trim();
        var active = items.Where(i => i.IsActive);
        // An empty or blank query lists active items in their given order, still capped at limit.
        if (q.Length == 0) return active.Take(limit).ToList();
        return active
            .Where(i => i.Name.Contains(q, System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(i.Barcode, q, System.StringComparison.OrdinalIgnoreCase)
                || (i.PartNumber?.Contains(q, System.StringComparison.OrdinalIgnoreCase) ?? false)
                || (i.Aliases?.Any(a => a.Contains(q, System.StringComparison.OrdinalIgnoreCase)) ?? false))
            .OrderBy(i => i.Name.StartsWith(q, System.StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(i => i.Name, System.StringComparer.CurrentCultureIgnoreCase)
            .Take(limit).ToList();
    }
}
