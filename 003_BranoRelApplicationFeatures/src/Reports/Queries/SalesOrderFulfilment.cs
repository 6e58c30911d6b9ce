using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Reports.Queries;

// =============================================================================
// Pure line-level computation for the Sales Order Fulfilment report.
//
// The whole classification lives here, with NO database access: the caller
// extracts plain records and hands them to Build. Every lookup is a
// pre-built dictionary keyed by stock item id.
// =============================================================================
public static class SalesOrderFulfilment
{
    public const string Pending    = "Pending";
    public const string InBilling  = "In billing";
    public const string Dispatched = "Dispatched";
    public const string Short      = "Short supplied";
    public const string Extra      = "Extra supplied";

    // Away-from-zero rounding: every qty/value here is a figure an accountant
    // reads against a voucher.
    private static decimal R(decimal v, int d = 3) => Math.Round(v, d, MidpointRounding.AwayFromZero);

    /// <summary>One voucher line, reduced to what classification needs.</summary>
    public sealed record OrderLine(Guid StockItemId, decimal Quantity, decimal Amount);

    /// <summary>One sales order with its order lines and (when fulfilled) its invoice lines.</summary>
    public sealed record Order(
        Guid Id, string Number, DateOnly Date, Guid? PartyLedgerId, string? PartyName,
        IReadOnlyList<OrderLine> Lines,
        Guid? InvoiceId, string? InvoiceNumber, DateOnly? InvoiceDate, VoucherStatus? InvoiceStatus,
        IReadOnlyList<OrderLine> InvoiceLines);

    /// <summary>Item master data the report decorates lines with (read-only).</summary>
    public sealed record Item(Guid Id, string Name, string? UnitSymbol, string? GroupName, decimal StockInHand);

    /// <summary>
    /// Classifies every order line of the period, per stock item.
    /// Invoice lines of a posted invoice count as dispatched against the
    /// order lines of the same item; on a settled order any quantity not
    /// dispatched is reported as short-closed.
    /// </summary>
    public static SalesOrderFulfilmentDto Build(
        DateOnly from, DateOnly to, DateOnly today,
        IReadOnlyList<Order> orders,
        IReadOnlyDictionary<Guid, Item> items,
        Guid? onlyItem = null)
    {
        var rows = new List<SalesOrderFulfilmentLineDto>();

        foreach (var o in orders)
        {
            var posted = o.InvoiceStatus == VoucherStatus.Posted;
            var settled = posted && o.InvoiceId is not null;
            var inDraft = o.InvoiceId is not null
                && o.InvoiceStatus is VoucherStatus.Draft or VoucherStatus.PendingApproval or VoucherStatus.Approved;

            // Order lines keyed by item: split rows of the same item on one
            // voucher are summed together.
            var ordered = o.Lines
                .GroupBy(l => l.StockItemId)
                .ToDictionary(g => g.Key, g => (Qty: g.Sum(l => l.Quantity), Amount: g.Sum(l => l.Amount)));

            // Only a posted invoice counts as dispatch. Draft invoice lines are ignored, so an
            // in-billing row shows 0 dispatched.
            var dispatched = posted
                ? o.InvoiceLines.GroupBy(l => l.StockItemId)
                    .ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity))
                : new Dictionary<Guid, decimal>();

            // Items that are invoiced but not on the order still get a row, with 0 ordered, so
            // extra supplies stay visible.
            foreach (var itemId in ordered.Keys.Concat(dispatched.Keys.Where(k => !ordered.ContainsKey(k))))
            {
                // The filter applies before any totals, so the summary and percentages cover only
                // the chosen item.
                if (onlyItem is not null && onlyItem != itemId)
                    continue;

                var (oq, oa) = ordered.TryGetValue(itemId, out var v) ? v : (0m, 0m);
                var dq = dispatched.GetValueOrDefault(itemId);

                // Pending and short-closed never both hold a quantity. For 10 ordered and 7
                // dispatched, an unsettled order shows 3 pending, and a settled one shows 3
                // short-closed with 0 pending. Over-dispatch never goes negative.
                var pending     = settled ? 0m : Math.Max(0m, oq - dq);
                var shortClosed = settled ? Math.Max(0m, oq - dq) : 0m;
                // A draft, pending-approval or approved invoice wins over every other status. Only
                // a posted invoice with an id is judged as extra, short or dispatched; everything
                // else stays Pending.
                var status  = inDraft ? InBilling
                    : !settled        ? Pending
                    : dq > oq         ? Extra
                    : dq < oq         ? Short
                    :                   Dispatched;

                var item = items.GetValueOrDefault(itemId);
                rows.Add(new SalesOrderFulfilmentLineDto(
                    o.Id, o.Number, o.Date, o.PartyLedgerId, o.PartyName,
                    itemId, item?.Name ?? "(deleted item)", item?.UnitSymbol,
                    R(oq), R(dq), R(pending), R(shortClosed),
                    oq > 0 ? Math.Round(oa / oq, 2, MidpointRounding.AwayFromZero) : 0m,
                    status,
                    o.InvoiceId, o.InvoiceNumber, o.InvoiceDate,
                    settled ? 0 : Math.Max(0, today.DayNumber - o.Date.DayNumber)));
            }
        }

        var items2 = rows.GroupBy(l => l.StockItemId)
            .Select(g =>
            {
                items.TryGetValue(g.Key, out var item);
                var ordered   = g.Sum(l => l.OrderedQty);
                var dispatched = g.Sum(l => l.DispatchedQty);
                var pending   = g.Sum(l => l.PendingQty);
                var ordValue  = g.Sum(l => l.OrderedQty * l.Rate);
                var penValue  = g.Sum(l => l.PendingQty * l.Rate);
                // Extra is summed per line and not netted against shortfalls on other orders.
                var extra     = g.Sum(l => Math.Max(0m, l.DispatchedQty - l.OrderedQty));
                var stock     = item?.StockInHand ?? 0m;
                return new SalesOrderFulfilmentItemDto(
                    g.Key, g.First().ItemName, g.First().UnitSymbol,
                    item?.GroupName, g.Select(l => l.OrderId).Distinct().Count(),
                    g.Select(l => l.PartyName).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                    ordered, dispatched, pending, g.Sum(l => l.ShortClosedQty), R(extra),
                    ordered > 0 ? Math.Round(g.Sum(l => Math.Min(l.DispatchedQty, l.OrderedQty)) * 100m / ordered, 2, MidpointRounding.AwayFromZero) : 0m,
                    Math.Round(ordValue, 2, MidpointRounding.AwayFromZero),
                    Math.Round(penValue, 2, MidpointRounding.AwayFromZero),
                    R(stock),
                    R(Math.Max(0m, pending - Math.Max(0m, stock))),
                    g.Where(l => l.PendingQty > 0).Select(l => (DateOnly?)l.OrderDate).Min());
            })
            .OrderByDescending(i => i.PendingQty > 0)
            .ThenByDescending(i => i.PendingValue)
            .ThenByDescending(i => i.OrderedValue)
            .ThenBy(i => i.ItemName)
            .ToList();

        var ordersWithPending = rows.Where(l => l.PendingQty > 0).Select(l => l.OrderId).Distinct().Count();
        var totalOrdered = items2.Sum(i => i.OrderedQty);
        var totalDispatched = items2.Sum(i => i.DispatchedQty);
        // The cap is per line, so an over-dispatch on one order cannot hide a shortfall on
        // another. With 10 ordered and 12 sent on one line, plus 10 ordered and 5 sent on another,
        // this counts 15 of 20, which is 75%.
        var orderedCounted = rows.Sum(l => Math.Min(l.DispatchedQty, l.OrderedQty));

        return new SalesOrderFulfilmentDto(
            from, to,
            items2,
            rows.OrderBy(l => l.OrderDate).ThenBy(l => l.OrderNumber).ThenBy(l => l.ItemName).ToList(),
            rows.Select(l => l.OrderId).Distinct().Count(),
            ordersWithPending,
            totalOrdered,
            totalDispatched,
            items2.Sum(i => i.PendingQty),
            items2.Sum(i => i.OrderedValue),
            items2.Sum(i => i.PendingValue),
            totalOrdered > 0 ? Math.Round(orderedCounted * 100m / totalOrdered, 2, MidpointRounding.AwayFromZero) : 0m);
    }
}
