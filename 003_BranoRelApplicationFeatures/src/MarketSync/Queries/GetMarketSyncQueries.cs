/*
 * Builds a dispatch-tracking export for one company from its outgoing vouchers. The handler loads
 * vouchers with their item lines, stock items, groups and units. It keeps sales, delivery-note and
 * POS-invoice vouchers that are not cancelled and applies an optional date range. It takes the
 * newest vouchers up to a limit and then turns each item line into one tracking row.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.MarketSync.Dtos;

namespace BranoRel.Application.Features.MarketSync.Queries;

public record ExportMarketDispatchTrackingQuery(Guid CompanyId, DateOnly? FromDate = null, DateOnly? ToDate = null, int? Limit = 100) : IRequest<List<MarketDispatchTrackDto>>, ICompanyScopedRequest;

public class ExportMarketDispatchTrackingQueryHandler(IApplicationDbContext db) : IRequestHandler<ExportMarketDispatchTrackingQuery, List<MarketDispatchTrackDto>>
{
    public async Task<List<MarketDispatchTrackDto>> Handle(ExportMarketDispatchTrackingQuery request, CancellationToken cancellationToken)
    {
        var result = new List<MarketDispatchTrackDto>();

        var query = db.Vouchers
            .AsNoTracking()
            .Include(v => v.VoucherType)
            .Include(v => v.ItemLines)
                .ThenInclude(il => il.StockItem)
                    .ThenInclude(si => si.ItemGroup)
            .Include(v => v.ItemLines)
                .ThenInclude(il => il.StockItem)
                    .ThenInclude(si => si.Unit)
            .Where(v => v.CompanyId == request.CompanyId);

        // Vouchers with no voucher type are dropped here, so the category test only runs on
        // vouchers that have one.
        query = query.Where(v => v.VoucherType != null 
            && (v.VoucherType.Category == VoucherCategory.Sales 
                || v.VoucherType.Category == VoucherCategory.DeliveryNote
                || v.VoucherType.Category == VoucherCategory.PosInvoice)
            && v.Status != VoucherStatus.Cancelled);

        // Both date bounds are inclusive and each can be left out; a FromDate later than ToDate
        // gives an empty list.
        if (request.FromDate.HasValue)
            query = query.Where(v => v.VoucherDate >= request.FromDate.Value);

        if (request.ToDate.HasValue)
            query = query.Where(v => v.VoucherDate <= request.ToDate.Value);

        // Sorting before Take makes the limit keep the newest vouchers, with creation time
        // breaking ties on the same date.
        query = query.OrderByDescending(v => v.VoucherDate).ThenByDescending(v => v.CreatedAtUtc);
        
        // The limit counts vouchers, not lines: 100 vouchers with 3 lines each give 300 rows.
        var limit = request.Limit ?? 100;

        var vouchers = await query.Take(limit).ToListAsync(cancellationToken);

        foreach (var v in vouchers)
        {
            foreach (var line in v.ItemLines)
            {
                result.Add(new MarketDispatchTrackDto(
                    Id: line.Id,
                    Date: v.VoucherDate,
                    StockItemId: line.StockItemId,
                    ItemName: line.StockItem?.Name ?? "Item",
                    ItemCode: line.StockItem?.PartNumber ?? line.StockItemId.ToString().Substring(0, 8).ToUpperInvariant(),
                    GroupName: line.StockItem?.ItemGroup?.Name,
                    BatchNumber: null,
                    DispatchedQuantity: line.Quantity,
                    PendingQuantity: null,
                    UnitName: line.StockItem?.Unit?.Symbol ?? "Units",
                    TransporterName: null,
                    VehicleNumber: null,
                    TrackingNumber: v.VoucherNumber,
                    Status: v.Status.ToString(),
                    Remarks: v.Narration ?? v.ReferenceNumber
                ));
            }
        }

        return result;
    }
}
