using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.MarketSync.Dtos;
using BranoRel.Domain.Entities.Accounting;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.MarketSync.Queries;

/// <summary>
/// Returns one DTO per order voucher of the company, each with live route, invoice, delivery, load
/// sheet and line totals attached.
/// </summary>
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
            .Where(vt => vt.Category == Domain.Enums.VoucherCategory.SalesOrder
                         || vt.NumberingCode == "ORD")
            .Select(vt => vt.Id)
            .ToListAsync(ct);

        var cid = request.CompanyId;
        var vQuery = _db.Vouchers
            .Where(v => orderTypeIds.Contains(v.VoucherTypeId)
                        && v.CompanyId == cid);

        // Phone or GSTIN takes precedence: when either is present, CustomerLedgerId is ignored.
        // Values are compared after trimming both sides.
        if (!string.IsNullOrWhiteSpace(request.Phone) || !string.IsNullOrWhiteSpace(request.Gstin))
        {
            // Several ledgers can share a phone or GSTIN, so every matching party's orders are
            // included; no match yields an empty list of orders.
            var partyIds = await _db.Ledgers.AsNoTracking()
                .Where(l => l.CompanyId == cid
                            && ((request.Phone != null && l.Phone != null && l.Phone.Trim() == request.Phone.Trim()) ||
                                (request.Gstin != null && l.Gstin != null && l.Gstin.Trim() == request.Gstin.Trim())))
                .Select(l => l.Id).ToListAsync(ct);
            vQuery = vQuery.Where(v => v.PartyLedgerId != null && partyIds.Contains(v.PartyLedgerId!.Value));
        }
        else if (request.CustomerLedgerId.HasValue)
            vQuery = vQuery.Where(v => v.PartyLedgerId == request.CustomerLedgerId.Value);

        // Shipping address line falls back to the bill-to line when the shipping line is null.
        var orders = await vQuery
            .Select(v => new { v.Id, v.VoucherNumber, v.ReferenceNumber, v.VoucherDate, v.PartyLedgerId,
                v.PartyLedgerName, v.Status, v.Narration,
                ConvertedToInvoiceVoucherId = v.ConvertedToInvoiceVoucherId,
                DeliveryStatus = (Domain.Enums.DeliveryStatus?)v.DeliveryStatus,
                Address = v.PartyShippingAddressLine1 ?? v.BillToAddressLine1,
                v.PartyShippingCity, v.PartyShippingState, v.PartyShippingPincode })
            .ToListAsync(ct);

        // Route is resolved live from the party ledger's current RouteId.
        var partyLedgerIds = orders.Where(o => o.PartyLedgerId.HasValue)
            .Select(o => o.PartyLedgerId!.Value).Distinct().ToList();
        // The route comes from the ledger as it is now, not from the order, so a customer moved to
        // another route shows the new one on old orders.
        var parties = (await _db.Ledgers.AsNoTracking()
                .Where(l => partyLedgerIds.Contains(l.Id))
                .Select(l => new { l.Id, l.Name, l.RouteId })
                .ToListAsync(ct))
            .ToDictionary(l => l.Id, l => (l.Name, l.RouteId));

        var routes = await _db.SalesRoutes.AsNoTracking()
            .Where(r => r.CompanyId == cid)
            .ToDictionaryAsync(r => r.Id, r => r.Name, ct);

        // Route filtering runs in memory after loading, because the route lives on the ledger;
        // orders with no party or an unknown party are dropped.
        if (request.RouteId is Guid rid)
            orders = orders
                .Where(o => o.PartyLedgerId is Guid pid && parties.TryGetValue(pid, out var p) && p.RouteId == rid)
                .ToList();

        var orderIds = orders.Select(o => o.Id).ToList();
        // Inner joins mean a line without a stock item row, or whose stock item is missing, is
        // left out of the lines and of the totals.
        var lines = from l in _db.VoucherLines
                    join w in _db.VoucherStockItems on new { VoucherId = l.VoucherId, LineId = l.Id }
                        equals new { VoucherId = w.VoucherId, LineId = w.VoucherLineId }
                    join i in _db.StockItems on w.StockItemId equals i.Id
                    where orderIds.Contains(l.VoucherId)
                    select new
                    {
                        l.VoucherId, w.StockItemId, i.Name, i.PartNumber,
                        i.Unit, w.Quantity, w.Rate, l.Amount, w.Narration
                    };
        var linesList = await lines.ToListAsync(ct);

        var invoiceIds = orders.Where(o => o.ConvertedToInvoiceVoucherId.HasValue)
            .Select(o => o.ConvertedToInvoiceVoucherId!.Value).ToList();

        // Vehicle prefers the delivery vehicle number and falls back to the voucher's vehicle
        // number.
        var invoices = (await _db.Vouchers.AsNoTracking()
                .Where(v => invoiceIds.Contains(v.Id))
                .Select(v => new { v.Id, v.VoucherNumber, v.VoucherDate, v.Status,
                    v.DeliveryStatus, v.DeliveryVehicleNumber, v.VehicleNumber,
                    v.DriverName, v.DriverPhoneNumber })
                .ToListAsync(ct))
            .ToDictionary(v => v.Id, v => (v.VoucherNumber, v.VoucherDate, v.Status, v.DeliveryStatus,
                Vehicle: v.DeliveryVehicleNumber ?? v.VehicleNumber, v.DriverName, v.DriverPhoneNumber));

        var sheetIds = await _db.LoadSheetVouchers.AsNoTracking()
            .Where(s => invoiceIds.Contains(s.VoucherId))
            .Select(s => s.LoadSheetId).ToListAsync(ct);

        var sheets = await _db.LoadSheets.AsNoTracking()
            .Where(s => sheetIds.Contains(s.Id))
            .Select(s => new OpenSheet(s.Id, s.Number, s.SheetDate, s.Status, s.VehicleNumber, s.DriverName))
            .ToDictionaryAsync(s => s.Id, ct);

        // Status is read as text in a separate query so the output uses the enum name.
        var sheetStatuses = await _db.LoadSheets.AsNoTracking()
            .Where(s => sheetIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.Status.ToString(), ct);

        return orders.Select(o =>
        {
            // With no party found, party is default, so the name falls back to the order's stored
            // party name and the route is null.
            var party = o.PartyLedgerId != null && parties.TryGetValue(o.PartyLedgerId.Value, out var p) ? p : default;
            var hasInvoice = o.ConvertedToInvoiceVoucherId != null && invoices.ContainsKey(o.ConvertedToInvoiceVoucherId.Value);
            var inv = hasInvoice ? invoices[o.ConvertedToInvoiceVoucherId!.Value] : default;
            // This issues one database query per invoiced order; if an invoice sits on several
            // sheets, whichever row comes first is used.
            var sheetInfo = hasInvoice ? _db.LoadSheetVouchers.AsNoTracking().FirstOrDefault(s => s.VoucherId == o.ConvertedToInvoiceVoucherId) : null;
            var sheet = sheetInfo != null && sheets.TryGetValue(sheetInfo.LoadSheetId, out var s) ? s : null;
            var orderLines = linesList.Where(l => l.VoucherId == o.Id)
                .Select(l => new MarketSalesOrderLineDto(
                    l.StockItemId, l.Name, l.PartNumber,
                    l.Quantity, l.Unit, l.Rate, l.Amount, l.Narration))
                .ToList();

            // Orders without a party are emitted with Guid.Empty as the party id. Delivery status
            // prefers the invoice's over the order's.
            return new MarketSalesOrderDto(
                o.Id, o.VoucherNumber, o.VoucherDate, o.PartyLedgerId ?? Guid.Empty,
                party.Name ?? o.PartyLedgerName, o.Status.ToString(), o.Narration, o.ReferenceNumber,
                o.Address, o.PartyShippingCity, o.PartyShippingState, o.PartyShippingPincode,
                party.RouteId, party.RouteId != null && routes.TryGetValue(party.RouteId.Value, out var rn) ? rn : null,
                hasInvoice ? o.ConvertedToInvoiceVoucherId : null, inv.VoucherNumber,
                hasInvoice ? inv.VoucherDate : (DateOnly?)null, hasInvoice ? inv.Status.ToString() : null,
                inv.DeliveryStatus?.ToString() ?? o.DeliveryStatus?.ToString(), inv.Vehicle,
                inv.DriverName, inv.DriverPhoneNumber,
                sheet?.Id, sheet?.SheetNo, sheet?.LoadingDate,
                sheet != null && sheetStatuses.TryGetValue(sheet.Id, out var st) ? st : null,
                sheet?.VehicleNumber, sheet?.DriverName,
                orderLines.Sum(l => l.Quantity), orderLines.Sum(l => l.Amount), orderLines
            );
        }).ToList();
    }

    private sealed record OpenSheet(
        Guid Id, string SheetNo, DateOnly LoadingDate, LoadSheetStatus Status, string? VehicleNumber, string? DriverName);
}
