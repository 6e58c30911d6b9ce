/*
 * Lists a company's sales orders that are still open, with their item lines, sorted by voucher
 * date and then creation time, and maps each one to a display DTO. The handler runs the voucher
 * query first and returns an empty array when nothing matches. Otherwise it runs a second query
 * for the names of the distinct party ledgers and joins them to the orders in memory. Item counts
 * and totals are worked out from the loaded lines.
 */
using System.Linq.Expressions;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Vouchers.Dtos;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Vouchers.Queries;

public record GetPendingSalesOrdersQuery(Guid CompanyId)
    : IRequest<IReadOnlyList<PendingSalesOrderDto>>, ICompanyScopedRequest;

/// <summary>
/// Returns every Sales Order that is still waiting to be converted to an
/// invoice — i.e. the voucher category is SalesOrder (9), its status is 4,
/// and it has not yet been converted (ConvertedToInvoiceVoucherId is null).
/// </summary>
public class GetPendingSalesOrdersQueryHandler
    : IRequestHandler<GetPendingSalesOrdersQuery, IReadOnlyList<PendingSalesOrderDto>>
{
    private readonly IApplicationDbContext _db;

    public GetPendingSalesOrdersQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<IReadOnlyList<PendingSalesOrderDto>> Handle(
        GetPendingSalesOrdersQuery request,
        CancellationToken cancellationToken)
    {
        // ItemLines are loaded eagerly because ItemCount and TotalAmount are computed in memory
        // after the list is materialized.
        var soHasLines = await _db.Vouchers
            .AsNoTracking()
            .Include(v => v.ItemLines)
            .Where(v =>
                v.CompanyId == request.CompanyId
                && (int)v.VoucherType.Category == 9      // VoucherCategory.SalesOrder
                && (int)v.Status == 4
                && v.ConvertedToInvoiceVoucherId == null)
            .OrderBy(v => v.VoucherDate)
            .ThenBy(v => v.CreatedAtUtc)
            .ToListAsync(cancellationToken);

        // Returning here skips the ledger lookup when no orders match.
        if (soHasLines.Count == 0) return Array.Empty<PendingSalesOrderDto>();

        // Resolve party (ledger) names for display in a single extra query.
        var partyLedgerIds = soHasLines
            .Where(v => v.PartyLedgerId.HasValue)
            .Select(v => v.PartyLedgerId!.Value)
            .Distinct()
            .ToList();

        var partyNames = await _db.Ledgers
            .AsNoTracking()
            .Where(l => partyLedgerIds.Contains(l.Id))
            .Select(l => new { l.Id, l.Name })
            .ToDictionaryAsync(l => l.Id, l => l.Name, cancellationToken);

        // PartyName falls back in steps: a ledger id with no matching ledger row uses BuyerName,
        // or "(unknown party)" if that is null; a missing ledger id uses BuyerName, or "(no
        // party)". An order with no lines gets ItemCount 0 and TotalAmount 0.
        return soHasLines.Select(v => new PendingSalesOrderDto(
            VoucherId: v.Id,
            VoucherNumber: v.VoucherNumber,
            VoucherDate: v.VoucherDate,
            PartyLedgerId: v.PartyLedgerId,
            PartyName: v.PartyLedgerId.HasValue
                ? partyNames.GetValueOrDefault(v.PartyLedgerId.Value, v.BuyerName ?? "(unknown party)")
                : v.BuyerName ?? "(no party)",
            ItemCount: v.ItemLines.Count,
            TotalAmount: v.ItemLines.Sum(l => l.Amount),
            Narration: v.Narration,
            DeliveryStatus: v.DeliveryStatus,
            DeliveryVehicleNumber: v.DeliveryVehicleNumber,
            DriverName: v.DriverName,
            ExpectedDeliveryDate: v.ExpectedDeliveryDate)
        ).ToList();
    }
}
