/*
 * Builds the Sales Order Fulfilment report from one company's sales-order vouchers dated within
 * the requested range, optionally narrowed to one party. It first loads the orders with their
 * lines. It then batch-loads the invoices the orders were converted to and the party ledger names.
 * Next it fetches the stock item card through the inventory handler and pairs each order with its
 * invoice details. SalesOrderFulfilment.Build turns the result into the DTO. All reads are
 * no-tracking, and each secondary lookup skips its query when there are no ids to look up.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common.Interfaces;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>CQRS query for the Sales Order Fulfilment report. Read-only.
/// Loads the party's PENDING sales-order vouchers (and any invoices already converted from
/// those orders) plus an item card (live pending qty = order qty − invoiced qty of the
/// converted orders), then applies <see cref="SalesOrderFulfilment.Build"/>.</summary>
public class GetSalesOrderFulfilmentQueryHandler : IRequestHandler<GetSalesOrderFulfilmentQuery, SalesOrderFulfilmentDto>
{
    private readonly IApplicationDbContext _db;
    public GetSalesOrderFulfilmentQueryHandler(IApplicationDbContext db) { _db = db; }

    public async Task<SalesOrderFulfilmentDto> Handle(
        GetSalesOrderFulfilmentQuery request, CancellationToken cancellationToken)
    {
        // Sales orders in the period — VoucherType Category = 9 (SalesOrder) and Status = 4.
        var voucherQuery = _db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == request.CompanyId
                     && (int)v.VoucherType.Category == 9          // VoucherCategory.SalesOrder
                     && (int)v.Status == 4
                     && v.VoucherDate >= request.FromDate
                     && v.VoucherDate <= request.ToDate);

        // A Guid.Empty party id is treated the same as no party, so orders from every party in the
        // range are kept.
        if (request.PartyLedgerId is { } party && party != Guid.Empty)
            voucherQuery = voucherQuery.Where(v => v.PartyLedgerId == party);

        // An order line's value is its stored Amount when positive, otherwise quantity times rate.
        // For example, 5 units at 20 with Amount 0 gives 100.
        var vouchers = await voucherQuery
            .Select(v => new
            {
                v.Id, v.VoucherNumber, v.VoucherDate, v.PartyLedgerId, v.BuyerName,
                v.ConvertedToInvoiceVoucherId,
                Lines = v.ItemLines
                         .Select(l => new SalesOrderFulfilment.OrderLine(l.StockItemId, l.Quantity,
                             l.Amount > 0 ? l.Amount : l.Quantity * l.Rate)).ToList()
            })
            .ToListAsync(cancellationToken);

        // Distinct invoice ids let several orders that point at the same invoice share one entry
        // in the invoice lookup.
        var invoiceIds = vouchers
            .Where(o => o.ConvertedToInvoiceVoucherId.HasValue)
            .Select(o => o.ConvertedToInvoiceVoucherId!.Value).Distinct().ToList();
        // Only outward invoice lines (IsInward false) are kept, and their Amount is used as
        // stored, without the quantity-times-rate fallback used for order lines. The empty
        // dictionary avoids sending a query with an empty id list.
        var invoices = invoiceIds.Count == 0
            ? new Dictionary<Guid, (string? VoucherNumber, DateOnly VoucherDate,
                BranoRel.Domain.Enums.VoucherStatus Status, List<SalesOrderFulfilment.OrderLine> Lines)>()
            : await _db.Vouchers.AsNoTracking()
                .Where(v => invoiceIds.Contains(v.Id))
                .Select(v => new
                {
                    v.Id, v.VoucherNumber, v.VoucherDate, v.Status,
                    Lines = v.ItemLines.Where(l => !l.IsInward).Select(l => new SalesOrderFulfilment.OrderLine(l.StockItemId, l.Quantity, l.Amount)).ToList()
                })
                .ToDictionaryAsync(v => v.Id, v => (v.VoucherNumber, v.VoucherDate, v.Status, v.Lines), cancellationToken);

        var partyIds = vouchers
            .Where(o => o.PartyLedgerId.HasValue)
            .Select(o => o.PartyLedgerId!.Value).Distinct().ToList();
        // Names are keyed by ledger id. An order whose party is missing here falls back to its
        // BuyerName, then to "(no party)".
        var partyNames = partyIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await _db.Ledgers.AsNoTracking()
                .Where(l => partyIds.Contains(l.Id))
                .ToDictionaryAsync(l => l.Id, l => l.Name, cancellationToken);

        // Item card: names/unit + current warehouse stock for this company. The handler
        // composes cross-feature use cases (stock = inventory query) the codebase's way —
        // by delegating to the other feature's handler — rather than injecting its deps.
        var stockItems = await new Inventory.Queries.GetStockItemsQueryHandler(_db).Handle(
            new Inventory.Queries.GetStockItemsQuery(request.CompanyId, null), cancellationToken);
        // Keyed by stock item id so Build can resolve each line's name, unit, group and current
        // stock.
        var items = stockItems.ToDictionary(
            s => s.Id,
            s => new SalesOrderFulfilment.Item(s.Id, s.Name, s.UnitSymbol, s.ItemGroupName, s.CurrentStockQty));

        // An order counts as converted only when it has an invoice id and that invoice was found
        // with a non-null number. Otherwise every invoice field passed to Order is null and its
        // invoice lines are empty.
        var orders = vouchers.Select(o =>
        {
            (string? VoucherNumber, DateOnly VoucherDate,
                BranoRel.Domain.Enums.VoucherStatus Status, List<SalesOrderFulfilment.OrderLine> Lines) inv =
                    o.ConvertedToInvoiceVoucherId is { } invId && invoices.TryGetValue(invId, out var found)
                        ? found
                        : (null, default, default, new List<SalesOrderFulfilment.OrderLine>());
            var converted = o.ConvertedToInvoiceVoucherId.HasValue && inv.VoucherNumber != null;
            return new SalesOrderFulfilment.Order(
                o.Id, o.VoucherNumber, o.VoucherDate, o.PartyLedgerId,
                o.PartyLedgerId.HasValue && partyNames.TryGetValue(o.PartyLedgerId.Value, out var name)
                    ? name
                    : o.BuyerName ?? "(no party)",
                o.Lines,
                converted ? o.ConvertedToInvoiceVoucherId : null,
                converted ? inv.VoucherNumber : null,
                converted ? inv.VoucherDate : null,
                converted ? inv.Status : null,
                converted ? inv.Lines : Array.Empty<SalesOrderFulfilment.OrderLine>());
        }).ToList();

        // When the request gives no Today, the local system date is used. A StockItemId of
        // Guid.Empty means no item filter.
        var today = request.Today ?? DateOnly.FromDateTime(DateTime.Today);
        var stockItemFilter = request.StockItemId is { } stockItemId && stockItemId != Guid.Empty
            ? stockItemId
            : (Guid?)null;
        return SalesOrderFulfilment.Build(request.FromDate, request.ToDate, today, orders, items, stockItemFilter);
    }
}
