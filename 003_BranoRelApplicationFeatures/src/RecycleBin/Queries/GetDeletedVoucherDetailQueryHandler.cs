/*
 * Loads one soft-deleted voucher for a given company and maps it into a VoucherDto, throwing
 * NotFoundException when the voucher is missing, belongs to another company or is still active.
 * The voucher and its ledger lines, bill allocations and item lines come from one query; voucher
 * type, ledger names and stock items are then fetched in three further lookups keyed by ids taken
 * from that voucher. Every lookup ignores global query filters, so referenced rows that are
 * themselves deleted still resolve, and each missing reference falls back to a placeholder rather
 * than failing. Lines are ordered debit-first and totalled per side before the DTO is built.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.RecycleBin.Queries;

/// <summary>
/// Returns a soft-deleted voucher's full detail (header + ledger lines + bill
/// allocations + item lines) in the same VoucherDto shape used for active vouchers.
/// Bypasses the global IsDeleted query filter so rows that have already been
/// soft-deleted remain visible to the caller.
/// </summary>
public class GetDeletedVoucherDetailQueryHandler
    : IRequestHandler<GetDeletedVoucherDetailQuery, VoucherDto>
{
    private readonly IApplicationDbContext _db;

    public GetDeletedVoucherDetailQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<VoucherDto> Handle(GetDeletedVoucherDetailQuery request, CancellationToken cancellationToken)
    {
        // IgnoreQueryFilters lifts every global filter on Vouchers, not only the deleted flag, so
        // the CompanyId match in the predicate is what keeps the lookup inside the requested
        // company.
        var voucher = await _db.Vouchers
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Include(v => v.Lines).ThenInclude(l => l.BillAllocations)
            .Include(v => v.ItemLines)
            .FirstOrDefaultAsync(v => v.Id == request.VoucherId && v.CompanyId == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException(nameof(Voucher), request.VoucherId);

        // An active voucher is reported as not found rather than returned, so this handler only
        // ever exposes recycle-bin rows.
        if (!voucher.IsDeleted)
            throw new NotFoundException(nameof(Voucher), request.VoucherId);

        // The voucher type is read without filters and may still be null; the DTO construction
        // below substitutes a name and the Journal category in that case.
        var vtype = await _db.VoucherTypes
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Where(vt => vt.Id == voucher.VoucherTypeId)
            .Select(vt => new { vt.Name, vt.Category })
            .FirstOrDefaultAsync(cancellationToken);

        // ---- Resolve ledger names (no navigation property) ----
        var ledgerIds = voucher.Lines.Select(l => l.LedgerId).Distinct().ToList();

        // Contains over the distinct id list becomes a single IN query; a voucher with no lines
        // yields an empty list and so an empty dictionary, and ledgers that no longer exist simply
        // have no entry.
        var ledgerNames = await _db.Ledgers
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Where(l => ledgerIds.Contains(l.Id))
            .Select(l => new { l.Id, l.Name })
            .ToDictionaryAsync(l => l.Id, l => l.Name, cancellationToken);

        // OrderBy is stable, so debit lines (key 0) come first and every other side follows, each
        // group keeping its loaded order; a line whose ledger is absent from the dictionary gets
        // "(unknown ledger)".
        var lineDtos = voucher.Lines.Select(l => new VoucherLineDto(
            l.Id,
            l.LedgerId,
            ledgerNames.GetValueOrDefault(l.LedgerId, "(unknown ledger)"),
            l.Side,
            l.Amount,
            l.Narration,
            l.CostCentreId,
            l.BillAllocations.Select(b => new BillAllocationDto(
                b.Id, b.RefType, b.BillReference, b.Amount, b.DueDate, b.IsSettled)).ToList()
        )).OrderBy(l => l.Side == BranoRel.Domain.Enums.BalanceType.Debit ? 0 : 1).ToList();

        // Totals are summed from the mapped lines by side: for lines Debit 100, Debit 50 and
        // Credit 150, totalDebit is 150 and totalCredit is 150; with no lines both are 0.
        var totalDebit  = lineDtos.Where(l => l.Side == BranoRel.Domain.Enums.BalanceType.Debit).Sum(l => l.Amount);
        var totalCredit = lineDtos.Where(l => l.Side == BranoRel.Domain.Enums.BalanceType.Credit).Sum(l => l.Amount);

        // ---- Resolve stock item names ----
        var stockItemIds = voucher.ItemLines.Select(l => l.StockItemId).Distinct().ToList();

        // Unit is included so its symbol is available when mapping, and the result is keyed by
        // stock item id for per-line lookup.
        var stockItems = await _db.StockItems
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Include(s => s.Unit)
            .Where(s => stockItemIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, cancellationToken);

        var itemLineDtos = voucher.ItemLines.Select(l =>
        {
            // When the item is not found, si stays null, so the name becomes "(unknown item)" and
            // the unit symbol, HSN code and GST rate all come through as null.
            stockItems.TryGetValue(l.StockItemId, out var si);
            return new VoucherItemLineDto(
                l.Id,
                l.StockItemId,
                si?.Name ?? "(unknown item)",
                si?.Unit?.Symbol,
                l.Quantity,
                l.Rate,
                l.Amount,
                l.Narration,
                si?.HsnCode,
                si?.GstRatePercent,
                true);
        }).ToList();

        // Only the voucher type name and category are derived here; the totals and line
        // collections come from above and every remaining field is copied straight from the
        // voucher entity.
        return new VoucherDto(
            voucher.Id,
            voucher.CompanyId,
            voucher.VoucherTypeId,
            vtype?.Name ?? "(unknown voucher type)",
            vtype?.Category ?? BranoRel.Domain.Enums.VoucherCategory.Journal,
            voucher.VoucherNumber,
            voucher.VoucherDate,
            voucher.Narration,
            voucher.ReferenceNumber,
            voucher.Status,
            totalDebit,
            totalCredit,
            lineDtos,
            itemLineDtos,
            Irn: voucher.Irn,
            IrnAckNo: voucher.IrnAckNo,
            IrnAckDate: voucher.IrnAckDate,
            IrnQrCode: voucher.IrnQrCode,
            BuyerName: voucher.BuyerName,
            BuyerAddress: voucher.BuyerAddress,
            BuyerState: voucher.BuyerState,
            BuyerGstin: voucher.BuyerGstin,
            ShipToSameAsBuyer: voucher.ShipToSameAsBuyer,
            ConsigneeName: voucher.ConsigneeName,
            ConsigneeAddress: voucher.ConsigneeAddress,
            ConsigneeState: voucher.ConsigneeState,
            ConsigneeGstin: voucher.ConsigneeGstin,
            BuyerPincode: voucher.BuyerPincode,
            BuyerPhoneNumber: voucher.BuyerPhoneNumber,
            ConsigneePincode: voucher.ConsigneePincode,
            ConsigneePhoneNumber: voucher.ConsigneePhoneNumber,
            DispatchFromAddress: voucher.DispatchFromAddress,
            DispatchFromPincode: voucher.DispatchFromPincode,
            TransportMode: voucher.TransportMode,
            VehicleNumber: voucher.VehicleNumber,
            VehicleType: voucher.VehicleType,
            TransporterId: voucher.TransporterId,
            TransporterName: voucher.TransporterName,
            TransportDocNo: voucher.TransportDocNo,
            TransportDocDate: voucher.TransportDocDate,
            DistanceKm: voucher.DistanceKm,
            ApplicableDate: voucher.ApplicableDate,
            IsRegularized: voucher.IsRegularized,
            RegularizedIntoVoucherId: voucher.RegularizedIntoVoucherId,
            PartyLedgerId: voucher.PartyLedgerId,
            DeliveryStatus: voucher.DeliveryStatus,
            TrackingNumber: voucher.TrackingNumber,
            CourierName: voucher.CourierName,
            ExpectedDeliveryDate: voucher.ExpectedDeliveryDate,
            DispatchedDate: voucher.DispatchedDate,
            DeliveredDate: voucher.DeliveredDate,
            DeliveryNotes: voucher.DeliveryNotes,
            DeliveryVehicleNumber: voucher.DeliveryVehicleNumber,
            DriverName: voucher.DriverName,
            DriverPhoneNumber: voucher.DriverPhoneNumber,
            GpsTrackingId: voucher.GpsTrackingId,
            ConvertedToInvoiceVoucherId: voucher.ConvertedToInvoiceVoucherId,
            DispatchFromState: voucher.DispatchFromState,
            CashierShiftId: voucher.CashierShiftId,
            CashierName: voucher.CashierName);
    }
}
