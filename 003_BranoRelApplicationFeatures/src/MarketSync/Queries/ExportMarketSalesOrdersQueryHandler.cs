/*
 * Builds the sales-order export for one company: order vouchers are filtered by date, status,
 * customer and reference number in the database, then by route and limit in memory. The kept
 * orders' item lines, linked invoices and load sheets are then fetched in separate queries keyed
 * by the ids found in the step before. Everything is joined back in memory into one DTO per order,
 * newest first. Each step depends on the id lists built by the previous one, so the order of
 * queries matters.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.MarketSync.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.MarketSync.Queries;

public class ExportMarketSalesOrdersQueryHandler : IRequestHandler<ExportMarketSalesOrdersQuery,
    List<MarketSalesOrderDto>>
{
    private readonly IApplicationDbContext _db;

    public ExportMarketSalesOrdersQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<List<MarketSalesOrderDto>> Handle(
        ExportMarketSalesOrdersQuery request, CancellationToken ct)
    {
        // Sales/Order voucher types
        var orderTypeIds = await _db.VoucherTypes.AsNoTracking()
            .Where(vt => vt.Category == Domain.Enums.VoucherCategory.SalesOrder)
            .Select(vt => vt.Id)
            .ToListAsync(ct);

        var cid = request.CompanyId;
        // If no voucher type has the SalesOrder category, orderTypeIds is empty, no voucher
        // matches and the export is an empty list.
        var vQuery = _db.Vouchers
            .Where(v => orderTypeIds.Contains(v.VoucherTypeId)
                        && v.CompanyId == cid);

        // Without either date only the last 30 days are listed; one date alone leaves the other
        // end open.
        if (request.FromDate is null && request.ToDate is null)
        {
            // The comparison is inclusive, so an order dated exactly 30 days before today is still
            // listed.
            var since = Common.BusinessClock.Today.AddDays(-30);
            vQuery = vQuery.Where(v => v.VoucherDate >= since);
        }
        // Both bounds are inclusive; a FromDate later than ToDate leaves no orders.
        if (request.FromDate is DateOnly from)
            vQuery = vQuery.Where(v => v.VoucherDate >= from);
        if (request.ToDate is DateOnly to)
            vQuery = vQuery.Where(v => v.VoucherDate <= to);

        // Status is pending, billed or cancelled in any case; "all", blank or another word lists
        // every order.
        switch (request.Status?.Trim().ToLowerInvariant())
        {
            case "pending":
                // A cancelled order never counts as pending, even if it was never converted.
                vQuery = vQuery.Where(v => v.Status != VoucherStatus.Cancelled && v.ConvertedToInvoiceVoucherId == null);
                break;
            case "billed":
                // A converted order that was later cancelled is listed only under "cancelled",
                // never under "billed".
                vQuery = vQuery.Where(v => v.Status != VoucherStatus.Cancelled && v.ConvertedToInvoiceVoucherId != null);
                break;
            case "cancelled":
                vQuery = vQuery.Where(v => v.Status == VoucherStatus.Cancelled);
                break;
        }

        if (request.CustomerLedgerId.HasValue)
            vQuery = vQuery.Where(v => v.PartyLedgerId == request.CustomerLedgerId.Value);

        // An order booked from the app keeps the app's order number as its reference number.
        if (!string.IsNullOrWhiteSpace(request.OrderNumber))
        {
            // Only the request value is trimmed; the stored reference must match it exactly.
            var orderNumber = request.OrderNumber.Trim();
            vQuery = vQuery.Where(v => v.ReferenceNumber == orderNumber);
        }

        // Newest first, so the limit applied below keeps the most recent orders.
        var orders = await vQuery
            .OrderByDescending(v => v.VoucherDate)
            .ThenByDescending(v => v.CreatedAtUtc)
            .Select(v => new { v.Id, v.VoucherNumber, v.ReferenceNumber, v.VoucherDate, v.PartyLedgerId,
                v.BuyerName, v.Status, v.Narration,
                ConvertedToInvoiceVoucherId = v.ConvertedToInvoiceVoucherId,
                DeliveryStatus = (Domain.Enums.DeliveryStatus?)v.DeliveryStatus })
            .ToListAsync(ct);

        // Route is resolved live from the party ledger's current RouteId.
        var partyLedgerIds = orders.Where(o => o.PartyLedgerId.HasValue)
            .Select(o => o.PartyLedgerId!.Value).Distinct().ToList();
        // A ledger that is not found is simply absent from the dictionary; later lookups then fall
        // back to the order's own buyer name and give no route.
        var parties = (await _db.Ledgers.AsNoTracking()
                .Where(l => partyLedgerIds.Contains(l.Id))
                .Select(l => new { l.Id, l.Name, l.RouteId })
                .ToListAsync(ct))
            .ToDictionary(l => l.Id, l => (l.Name, l.RouteId));

        // All routes of the company are loaded, so a route name resolves for any party's current
        // RouteId.
        var routes = await _db.SalesRoutes.AsNoTracking()
            .Where(r => r.CompanyId == cid)
            .ToDictionaryAsync(r => r.Id, r => r.Name, ct);

        // Orders without a party, or whose ledger was not found, have no route and are dropped
        // when a route is requested.
        if (request.RouteId is Guid rid)
            orders = orders
                .Where(o => o.PartyLedgerId is Guid pid && parties.TryGetValue(pid, out var p) && p.RouteId == rid)
                .ToList();

        // The limit counts the orders left after the route filter; null, zero or less keeps all.
        if (request.Limit is int limit && limit > 0)
            orders = orders.Take(limit).ToList();

        // Ids are taken after the route filter and the limit, so lines and invoices are fetched
        // only for the orders that are returned.
        var orderIds = orders.Select(o => o.Id).ToList();
        // The inner join means a line whose stock item is missing is left out of the lines and of
        // the totals.
        var lines = from w in _db.VoucherItemLines
                    join i in _db.StockItems on w.StockItemId equals i.Id
                    where orderIds.Contains(w.VoucherId)
                    select new
                    {
                        w.VoucherId, w.StockItemId, i.Name, i.PartNumber,
                        Unit = i.Unit.Symbol, w.Quantity, w.Rate, w.Amount, w.Narration
                    };
        var linesList = await lines.ToListAsync(ct);

        var invoiceIds = orders.Where(o => o.ConvertedToInvoiceVoucherId.HasValue)
            .Select(o => o.ConvertedToInvoiceVoucherId!.Value).ToList();

        // The vehicle prefers DeliveryVehicleNumber and falls back to VehicleNumber when that is
        // null.
        var invoices = (await _db.Vouchers.AsNoTracking()
                .Where(v => invoiceIds.Contains(v.Id))
                .Select(v => new { v.Id, v.VoucherNumber, v.VoucherDate, v.Status,
                    v.DeliveryStatus, v.DeliveryVehicleNumber, v.VehicleNumber,
                    v.DriverName, v.DriverPhoneNumber })
                .ToListAsync(ct))
            .ToDictionary(v => v.Id, v => (v.VoucherNumber, v.VoucherDate, v.Status, v.DeliveryStatus,
                Vehicle: v.DeliveryVehicleNumber ?? v.VehicleNumber, v.DriverName, v.DriverPhoneNumber));

        // An invoice on several load sheets contributes each of those sheet ids.
        var sheetIds = await _db.LoadSheetVouchers.AsNoTracking()
            .Where(s => invoiceIds.Contains(s.VoucherId))
            .Select(s => s.LoadSheetId).ToListAsync(ct);

        var sheets = await _db.LoadSheets.AsNoTracking()
            .Where(s => sheetIds.Contains(s.Id))
            .Select(s => new OpenSheet(s.Id, s.Number, s.SheetDate, s.Status, s.VehicleNumber, s.DriverName))
            .ToDictionaryAsync(s => s.Id, ct);

        var sheetStatuses = await _db.LoadSheets.AsNoTracking()
            .Where(s => sheetIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.Status.ToString(), ct);

        return orders.Select(o =>
        {
            // With no party found, the default tuple has a null Name and RouteId, so the buyer
            // name is used and the route is null.
            var party = o.PartyLedgerId != null && parties.TryGetValue(o.PartyLedgerId.Value, out var p) ? p : default;
            // hasInvoice needs the invoice voucher to exist; an order whose converted id points to
            // no voucher gets null invoice fields.
            var hasInvoice = o.ConvertedToInvoiceVoucherId != null && invoices.ContainsKey(o.ConvertedToInvoiceVoucherId.Value);
            var inv = hasInvoice ? invoices[o.ConvertedToInvoiceVoucherId!.Value] : default;
            var sheetInfo = hasInvoice ? _db.LoadSheetVouchers.AsNoTracking().FirstOrDefault(s => s.VoucherId == o.ConvertedToInvoiceVoucherId) : null;
            // sheet stays null when the invoice has no load-sheet row or that sheet was not
            // loaded.
            var sheet = sheetInfo != null && sheets.TryGetValue(sheetInfo.LoadSheetId, out var s) ? s : null;
            // An order with no matching lines gets an empty list, and its quantity and amount
            // totals are zero.
            var orderLines = linesList.Where(l => l.VoucherId == o.Id)
                .Select(l => new MarketSalesOrderLineDto(
                    l.StockItemId, l.Name, l.PartNumber,
                    l.Quantity, l.Unit, l.Rate, l.Amount, l.Narration))
                .ToList();

            // Progress is Cancelled, Billed once converted to an invoice, or else Pending; the
            // voucher's own status is sent as the approval status.
            var progress = o.Status == VoucherStatus.Cancelled ? "Cancelled"
                : o.ConvertedToInvoiceVoucherId != null ? "Billed" : "Pending";

            // The delivery status comes from the invoice when it has one and otherwise from the
            // order; a missing party is sent as Guid.Empty.
            return new MarketSalesOrderDto(
                o.Id, o.VoucherNumber, o.ReferenceNumber, o.VoucherDate, o.PartyLedgerId ?? Guid.Empty,
                party.Name ?? o.BuyerName,
                party.RouteId != null && routes.TryGetValue(party.RouteId.Value, out var rn) ? rn : null,
                progress, o.Status.ToString(),
                hasInvoice ? o.ConvertedToInvoiceVoucherId : null, inv.VoucherNumber,
                hasInvoice ? inv.VoucherDate : (DateOnly?)null, hasInvoice ? inv.Status.ToString() : null,
                inv.DeliveryStatus?.ToString() ?? o.DeliveryStatus?.ToString(), inv.Vehicle,
                inv.DriverName, inv.DriverPhoneNumber,
                sheet?.SheetNo,
                sheet != null && sheetStatuses.TryGetValue(sheet.Id, out var st) ? st : null,
                orderLines.Sum(l => l.Quantity), orderLines.Sum(l => l.Amount), o.Narration, orderLines
            );
        }).ToList();
    }

    /// <summary>
    /// Holds the load sheet fields projected above; the export reads SheetNo and uses Id to look up
    /// the status text.
    /// </summary>
    private sealed record OpenSheet(
        Guid Id, string SheetNo, DateOnly LoadingDate, LoadSheetStatus Status, string? VehicleNumber, string? DriverName);
}
