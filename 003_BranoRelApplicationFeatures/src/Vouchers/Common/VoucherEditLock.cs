using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Compliance;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Vouchers.Common;

/// <summary>
/// E-invoice edit lock. Once an invoice has a live IRN (or an e-way bill that carries
/// the goods movement), the GST department has recorded the consignment it describes, so
/// editing the items, amounts, party or date would invalidate that record.
///
/// By default, the user must cancel the e-invoice / e-way bill to make changes.
///
///   An e-WAY BILL alone locks the invoice too. The e-way bill carries the goods movement,
///   so its items, quantity and value are frozen to it. Letting the user edit an invoice
///   against an active e-way bill would make the two documents contradict each other.
///   Cancel the e-way bill first, then make the change.
///
/// WHAT STAYS UNLOCKED:
///
///   • Narration, reference, chequeno, due date
///   • Transport details (mode / vehicle / place / bilty / gstn) — changing transport
///     does not alter the supply the e-invoice describes.
/// </summary>
public static class VoucherEditLock
{
    public const string LockedMessage =
        "This invoice already has an active e-Invoice (IRN) or e-Way Bill, so its items, " +
        "amounts, party and date are locked. Only the transport details and narration can " +
        "be changed. To change anything else, cancel the e-Invoice / e-Way Bill first.";

    /// <summary>
    /// True when the invoice is locked from IRN and/or an active e-way bill. An e-way bill
    /// alone locks the invoice: only the transport details and narration can change after it.
    /// </summary>
    public static async Task<bool> IsLockedAsync(
        IApplicationDbContext db,
        Voucher voucher,
        CancellationToken ct)
    {
        // Lock once an IRN exists that has not been cancelled (transport stays editable).
        if (!string.IsNullOrWhiteSpace(voucher.Irn) &&
            !await db.EInvoiceRecords.AsNoTracking().AnyAsync(
                r => r.VoucherId == voucher.Id && r.Status == EInvoiceRecordStatus.Cancelled, ct))
            return true;

        // An ACTIVE e-way bill describes the consignment carried against this invoice.
        // Until it is cancelled, the invoice must not be edited, or the two documents on
        // the goods movement would disagree.
        return await db.EWayBillRecords.AsNoTracking().AnyAsync(
            r => r.VoucherId == voucher.Id && r.Status == EWayBillRecordStatus.Acknowledged, ct);
    }

    /// <summary>
    /// True once the invoice carries a statutory number, or any e-way bill number has been
    /// recorded against it. This stays locked after a cancel, so a cancelled IRN does NOT
    /// re-open the edit.
    /// </summary>
    public static async Task<bool> IsNumberLockedAsync(
        IApplicationDbContext db,
        Voucher voucher,
        CancellationToken ct)
    {
        // This lock ignores status, so it still holds after the e-invoice or e-way bill is
        // cancelled.
        if (voucher.HasStatutoryNumber)
            return true;

        // Any recorded e-way bill number counts, including one on a cancelled bill.
        return await db.EWayBillRecords.AsNoTracking().AnyAsync(
            r => r.VoucherId == voucher.Id && r.EwbNumber != null, ct);
    }

    /// <summary>Names of the fields a save is changing on a locked invoice. Empty = none.</summary>
    public static async Task<List<string>> LockedChangesAsync(
        IApplicationDbContext db,
        Voucher voucher,
        UpdateVoucherCommand request,
        CancellationToken ct)
    {
        // Read without tracking so the snapshot reflects stored values rather than the entity
        // being edited.
        var currentLines = await db.VoucherLines.AsNoTracking()
            .Where(l => l.VoucherId == voucher.Id)
            .Select(l => new { l.LedgerId, l.Side, l.Amount })
            .ToListAsync(ct);

        var currentItems = await db.VoucherItemLines.AsNoTracking()
            .Where(i => i.VoucherId == voucher.Id)
            .Select(i => new { i.StockItemId, i.Quantity, i.Rate, i.Amount, i.IsInward })
            .ToListAsync(ct);

        // Lines and items become sorted strings, so reordering rows alone never counts as a
        // change. Duplicates are kept, so adding or dropping a duplicate row does count.
        var current = new Snapshot(
            voucher.VoucherDate,
            voucher.PartyLedgerId,
            currentLines.Select(l => $"{l.LedgerId:N}|{(int)l.Side}|{R(l.Amount)}")
                .OrderBy(x => x, StringComparer.Ordinal).ToList(),
            currentItems.Select(i => $"{i.StockItemId:N}|{i.Quantity:0.####}|{i.Rate:0.####}|{R(i.Amount)}|{i.IsInward}")
                .OrderBy(x => x, StringComparer.Ordinal).ToList(),
            new[] { voucher.BuyerName, voucher.BuyerAddress, voucher.BuyerState, voucher.BuyerGstin, voucher.BuyerPincode,
                    voucher.ConsigneeName, voucher.ConsigneeAddress, voucher.ConsigneeState, voucher.ConsigneeGstin, voucher.ConsigneePincode,
                    voucher.DispatchFromAddress, voucher.DispatchFromPincode, voucher.DispatchFromState }
                .Select(N).ToList(),
            voucher.ShipToSameAsBuyer);

        // A null Lines list is treated as empty. Against a voucher that has ledger lines, this
        // reports "ledger amounts" as changed.
        var incomingLines = (request.Lines ?? new List<VoucherLineInput>())
            .Select(l => $"{l.LedgerId:N}|{(int)l.Side}|{R(l.Amount)}")
            .OrderBy(x => x, StringComparer.Ordinal).ToList();
        var incomingItems = (request.ItemLines ?? new List<VoucherItemLineInput>())
            .Select(i => $"{i.StockItemId:N}|{i.Quantity:0.####}|{i.Rate:0.####}|{R(i.Amount)}|{i.IsInward}")
            .OrderBy(x => x, StringComparer.Ordinal).ToList();

        // Must be built in the same field order as the current snapshot, because Details is
        // compared position by position.
        var incoming = new Snapshot(
            request.VoucherDate,
            request.PartyLedgerId,
            incomingLines,
            incomingItems,
            new[] { request.BuyerName, request.BuyerAddress, request.BuyerState, request.BuyerGstin, request.BuyerPincode,
                    request.ConsigneeName, request.ConsigneeAddress, request.ConsigneeState, request.ConsigneeGstin, request.ConsigneePincode,
                    request.DispatchFromAddress, request.DispatchFromPincode, request.DispatchFromState }
                .Select(N).ToList(),
            request.ShipToSameAsBuyer);

        return Differences(current, incoming);
    }

    public static async Task EnsureEditAllowedAsync(
        IApplicationDbContext db,
        Voucher voucher,
        UpdateVoucherCommand request,
        CancellationToken ct)
    {
        // An unlocked invoice returns here before any snapshot queries run.
        if (!await IsLockedAsync(db, voucher, ct))
            return;

        // An empty list means the save touches only unlocked fields, so it goes through even while
        // locked.
        var changed = await LockedChangesAsync(db, voucher, request, ct);
        if (changed.Count > 0)
            throw new ConflictException(
                LockedMessage + " (Not allowed to change: " + string.Join(", ", changed) + ".)");
    }

    /// <summary>
    /// Refuses the action whenever the invoice is locked, without looking at what changes. The
    /// action text is placed into the message as the past participle, for example "deleted".
    /// </summary>
    public static async Task EnsureNotLockedAsync(
        IApplicationDbContext db,
        Voucher voucher,
        string action,
        CancellationToken ct)
    {
        if (!await IsLockedAsync(db, voucher, ct)) return;
        throw new ConflictException(
            "This invoice has an active e-Invoice (IRN) or e-Way Bill, so it cannot be " + action +
            ". Cancel the e-Invoice / e-Way Bill first.");
    }

    /// <summary>
    /// Details holds thirteen normalized buyer, consignee and dispatch-from values. Transport
    /// fields and narration are deliberately absent, which is what leaves them editable.
    /// </summary>
    internal record Snapshot(
        DateOnly Date, Guid? Party, List<string> Lines, List<string> Items,
        List<string> Details, bool ShipToSame);

    /// <summary>
    /// Returns an empty list when nothing locked differs. Otherwise it returns one name per
    /// category in a fixed order: date, party, ledger, items, details.
    /// </summary>
    internal static List<string> Differences(Snapshot a, Snapshot b)
    {
        var changed = new List<string>();
        if (a.Date != b.Date) changed.Add("date");
        if (a.Party != b.Party) changed.Add("party");
        if (!a.Lines.SequenceEqual(b.Lines)) changed.Add("ledger amounts");
        if (!a.Items.SequenceEqual(b.Items)) changed.Add("items, quantities, rates or amounts");
        // A change to the ship-to-same-as-buyer flag is reported under the same name as the
        // address fields.
        if (a.ShipToSame != b.ShipToSame || !a.Details.SequenceEqual(b.Details))
            changed.Add("billing / shipping / dispatch-from details");
        return changed;
    }

    /// <summary>
    /// Amounts are compared at two decimals, rounding halves away from zero. For example, 10.005
    /// and 10.01 both give "10.01", so sub-paisa drift is not reported as an edit.
    /// </summary>
    private static string R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Null, blank and padded values compare equal, and case is ignored. For example, null, "" and
    /// "  " all become "", and " abc " matches "ABC".
    /// </summary>
    private static string N(string? s) => (s ?? string.Empty).Trim().ToUpperInvariant();
}
