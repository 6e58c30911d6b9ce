/*
 * Loads one voucher of one company, with its ledger lines, bill allocations and item lines, and
 * then runs read-only follow-up queries for its voucher type, the ledgers its lines post to, its
 * party ledger, the stock items with their units, the creator's name and, for receipts, a route
 * collection's collector name. The voucher must load first, because every later query is keyed by
 * its ids. The lookups are joined in memory into line DTOs and item-line DTOs, and then into a
 * single VoucherDto.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Vouchers.Common;

/// <summary>
/// Redraws a voucher from its persisted state (header + lines, plus the ledger, stock item and user names
/// they point at) into a <see cref="VoucherDto"/>. Buyer details the voucher did not stamp fall back to its
/// party ledger.
/// </summary>
public static class VoucherDtoBuilder
{
    public static async Task<VoucherDto> BuildAsync(IApplicationDbContext db, Guid companyId, Guid voucherId, CancellationToken ct)
    {
        // The companyId filter means a voucher that belongs to another company throws the same
        // NotFoundException as an id that does not exist.
        var voucher = await db.Vouchers.AsNoTracking()
            .Include(v => v.Lines).ThenInclude(l => l.BillAllocations)
            .Include(v => v.ItemLines)
            .FirstOrDefaultAsync(v => v.Id == voucherId && v.CompanyId == companyId, ct)
            ?? throw new NotFoundException("Voucher", voucherId);

        // FirstAsync throws if the voucher type row is missing, rather than yielding null.
        var vt = await db.VoucherTypes.AsNoTracking()
            .Where(t => t.Id == voucher.VoucherTypeId)
            .Select(t => new { t.Name, t.Category })
            .FirstAsync(ct);

        // Names + tax heads for every ledger these lines hit, fetched once.
        var ledgerIds = voucher.Lines.Select(l => l.LedgerId).Distinct().ToList();
        // If the voucher has no lines, ledgerIds is empty and this returns an empty list, so both
        // dictionaries below are empty.
        var ledgers = await db.Ledgers.AsNoTracking()
            .Where(l => ledgerIds.Contains(l.Id))
            .Select(l => new { l.Id, l.Name, l.Alias })
            .ToListAsync(ct);
        var ledgerNames = ledgers.ToDictionary(l => l.Id, l => l.Name);
        // Only tax-head ledgers resolve — name first, then alias, so an aliased ledger still maps.
        var taxHeads = ledgers.ToDictionary(l => l.Id, l => GstTaxHead.Of(l.Name) ?? GstTaxHead.Of(l.Alias));

        // Buyer defaults: the voucher keeps its own Buyer* copy; fall back to the party ledger for whatever wasn't stamped
        var partyLedger = voucher.PartyLedgerId is { } pid
            ? await db.Ledgers.AsNoTracking()
                .FirstOrDefaultAsync(l => l.Id == pid, ct)
            : null;
        // A value that is only whitespace counts as unstamped. Each field falls back on its own,
        // so a stamped BuyerName can sit next to an address taken from the party ledger. With no
        // party ledger, any unstamped field ends up null.
        var buyerName    = !string.IsNullOrWhiteSpace(voucher.BuyerName)         ? voucher.BuyerName         : partyLedger?.Name;
        var buyerAddress = !string.IsNullOrWhiteSpace(voucher.BuyerAddress)      ? voucher.BuyerAddress      : partyLedger?.Address;
        var buyerState   = !string.IsNullOrWhiteSpace(voucher.BuyerState)        ? voucher.BuyerState        : partyLedger?.State;
        var buyerGstin   = !string.IsNullOrWhiteSpace(voucher.BuyerGstin)        ? voucher.BuyerGstin        : partyLedger?.Gstin;
        var buyerPincode = !string.IsNullOrWhiteSpace(voucher.BuyerPincode)      ? voucher.BuyerPincode      : partyLedger?.PinCode;
        var buyerPhone   = !string.IsNullOrWhiteSpace(voucher.BuyerPhoneNumber)  ? voucher.BuyerPhoneNumber  : partyLedger?.PhoneNumber;

        // A line whose ledger was not found gets the name "(unknown ledger)" and a null tax head.
        // OrderBy is stable, so debits come before credits and each side keeps the order in which
        // its lines were loaded.
        var lineDtos = voucher.Lines.Select(l => new VoucherLineDto(
            l.Id, l.LedgerId, ledgerNames.GetValueOrDefault(l.LedgerId, "(unknown ledger)"),
            l.Side, l.Amount, l.Narration, l.CostCentreId,
            l.BillAllocations.Select(b => new BillAllocationDto(b.Id, b.RefType, b.BillReference, b.Amount, b.DueDate, b.IsSettled)).ToList(),
            taxHeads.GetValueOrDefault(l.LedgerId)))
            .OrderBy(l => l.Side == BranoRel.Domain.Enums.BalanceType.Debit ? 0 : 1)
            .ToList();
        // The totals are only summed, not compared. For example, debits of 100 and 50 and one
        // credit of 150 give dr 150 and cr 150, and an unbalanced voucher still builds.
        var dr = lineDtos.Where(l => l.Side == BranoRel.Domain.Enums.BalanceType.Debit).Sum(l => l.Amount);
        var cr = lineDtos.Where(l => l.Side == BranoRel.Domain.Enums.BalanceType.Credit).Sum(l => l.Amount);

        // Stock item + unit names for the item-invoice line block (one round trip).
        var stockItemIds = voucher.ItemLines.Select(l => l.StockItemId).Distinct().ToList();
        // AsSingleQuery fetches the stock items and their units in one SQL statement. An empty
        // stockItemIds gives an empty dictionary.
        var stockItems = await db.StockItems.AsNoTracking().AsSingleQuery()
            .Include(s => s.Unit)
            .Where(s => stockItemIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, ct);
        var itemLineDtos = voucher.ItemLines.Select(l =>
        {
            // If a stock item is missing, si stays null, so the name becomes "(unknown item)" and
            // the unit symbol, HSN code and GST rate become null.
            stockItems.TryGetValue(l.StockItemId, out var si);
            return new VoucherItemLineDto(
                l.Id, l.StockItemId, si?.Name ?? "(unknown item)", si?.Unit?.Symbol,
                l.Quantity, l.Rate, l.Amount, l.Narration, si?.HsnCode,
                si?.GstRatePercent, l.IsInward);
        }).ToList();

        // Both a voucher with no CreatedByUserId and a user id with no matching row give a null
        // creatorName.
        var creatorName = voucher.CreatedByUserId is { } uid
            ? await db.Users.AsNoTracking()
                .Where(u => u.Id == uid)
                .Select(u => u.FullName)
                .FirstOrDefaultAsync(ct)
            : null;

        // Cashier name: the route collection's collector for cash-collection receipts, else the name saved on the voucher.
        var cashierFromShift = vt.Category == BranoRel.Domain.Enums.VoucherCategory.Receipt
            ? await db.RouteCollections.AsNoTracking()
                .Where(c => c.CompanyId == companyId && c.ReceiptVoucherId == (Guid?)voucher.Id)
                .Select(c => (string?)c.CollectorName)
                .FirstOrDefaultAsync(ct)
            : null;
        // A non-blank collector name from the route collection wins. Otherwise a non-blank
        // voucher.CashierName is used, and otherwise the result is null. A non-receipt voucher
        // never consults the route collection.
        var cashierName = !string.IsNullOrWhiteSpace(cashierFromShift)
            ? cashierFromShift
            : (string.IsNullOrWhiteSpace(voucher.CashierName) ? null : voucher.CashierName);

        // The arguments are positional, so their order must match VoucherDto's parameter order
        // exactly. voucher.CashierName is passed unchanged in its own slot, while the resolved
        // cashierName goes last.
        return new VoucherDto(voucher.Id, voucher.CompanyId, voucher.VoucherTypeId, vt.Name, vt.Category,
            voucher.VoucherNumber, voucher.VoucherDate, voucher.Narration, voucher.ReferenceNumber,
            voucher.Status, dr, cr, lineDtos, itemLineDtos,
            voucher.Irn, voucher.IrnAckNo, voucher.IrnAckDate, voucher.IrnQrCode,
            buyerName, buyerAddress, buyerState, buyerGstin, voucher.ShipToSameAsBuyer,
            voucher.ConsigneeName, voucher.ConsigneeAddress, voucher.ConsigneeState, voucher.ConsigneeGstin,
            buyerPincode, buyerPhone,
            voucher.ConsigneePincode, voucher.ConsigneePhoneNumber,
            voucher.DispatchFromAddress, voucher.DispatchFromPincode,
            voucher.TransportMode, voucher.VehicleNumber, voucher.VehicleType,
            voucher.TransporterId, voucher.TransporterName,
            voucher.TransportDocNo, voucher.TransportDocDate, voucher.DistanceKm,
            voucher.ApplicableDate, voucher.IsRegularized, voucher.RegularizedIntoVoucherId,
            voucher.PartyLedgerId,
            partyLedger?.Name,
            voucher.DeliveryStatus, voucher.TrackingNumber, voucher.CourierName, voucher.ExpectedDeliveryDate,
            voucher.DispatchedDate, voucher.DeliveredDate, voucher.DeliveryNotes,
            voucher.DeliveryVehicleNumber, voucher.DriverName, voucher.DriverPhoneNumber, voucher.GpsTrackingId,
            voucher.ConvertedToInvoiceVoucherId, voucher.DispatchFromState,
            voucher.CashierShiftId, voucher.CashierName,
            null,
            // A CreatedAtUtc that was never stamped (default) is reported as null.
            voucher.CreatedAtUtc == default
                ? (DateTimeOffset?)null
                : voucher.CreatedAtUtc,
            creatorName,
            cashierName);
    }
}
