using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Notifications.Common;
using BranoRel.Application.Features.OrderPayments;
using BranoRel.Application.Features.PartyPortal.Common;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Entities.Loyalty;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Vouchers.Common;

/// <summary>
/// Everything needed to alter a placed order, in one place, so the company app and the dealer
/// portal work exactly the same way:
/// <list type="bullet">
///   <item>refuses once the order has been billed;</item>
///   <item>when the order already has a draft invoice, syncs the invoice's lines too, so a
///   later ship does not post the original quantities;</item>
///   <item>returns the reward points the customer paid for a line that no longer exists, and
///   records why, so the statement does not show an unexplained credit.</item>
/// </list>
/// </summary>
public sealed class SalesOrderAlteration
{
    private readonly IApplicationDbContext _db;
    private readonly Voucher _order;
    private readonly List<OrderLineSnapshot> _before;

    private SalesOrderAlteration(IApplicationDbContext db, Voucher order, List<OrderLineSnapshot> before)
    {
        _db = db;
        _order = order;
        _before = before;
    }

    /// <summary>Captures the state before the edit, and confirms editing is allowed.</summary>
    public static async Task<SalesOrderAlteration> BeginAsync(
        IApplicationDbContext db, Voucher order, CancellationToken ct)
    {
        if (order.ConvertedToInvoiceVoucherId is { } invoiceId)
        {
            var invoice = await db.Vouchers.AsNoTracking()
                .Where(v => v.Id == invoiceId)
                .Select(v => new { v.VoucherNumber, v.Status })
                .FirstOrDefaultAsync(ct);

            // A missing invoice row, a draft, or a cancelled invoice all let the edit through; any
            // other status blocks it before anything is captured.
            if (invoice is not null && invoice.Status is not (VoucherStatus.Draft or VoucherStatus.Cancelled))
                throw new ConflictException(
                    $"Order {order.VoucherNumber} has already been billed on invoice {invoice.VoucherNumber}, " +
                    "so its items can no longer be altered here. Alter the invoice instead (or cancel it first).");
        }

        // The snapshot is read untracked before the caller changes the lines, so it keeps the
        // pre-edit quantities and amounts for the diff and the points check.
        var before = await db.VoucherItemLines.AsNoTracking()
            .Where(l => l.VoucherId == order.Id)
            .Select(l => new OrderLineSnapshot(l.StockItemId, l.Quantity, l.Rate, l.Amount))
            .ToListAsync(ct);

        return new SalesOrderAlteration(db, order, before);
    }

    /// <summary>Applies the new lines, syncing the draft invoice and trimming points.</summary>
    public async Task CompleteAsync(IReadOnlyList<VoucherItemLineInput>? newItems, CancellationToken ct)
    {
        var safe = newItems ?? new List<VoucherItemLineInput>();
        var after = safe.Select(l =>
            new OrderLineSnapshot(l.StockItemId, l.Quantity, l.Rate, l.Amount)).ToList();

        // Look up the item names for anything added or removed.
        var ids = _before.Select(l => l.StockItemId).Concat(after.Select(l => l.StockItemId)).Distinct().ToList();
        // With no item ids on either side the lookup is skipped and an empty name map is used.
        var names2 = ids.Count == 0
            ? new Dictionary<Guid, string>()
            : await _db.StockItems.AsNoTracking()
                .Where(s => ids.Contains(s.Id))
                .Select(s => new { s.Id, s.Name })
                .ToDictionaryAsync(s => s.Id, s => s.Name, ct);

        var changes = OrderChangeSummary.Describe(_before, after, names2);

        // An edit that leaves every line as it was skips the invoice sync, the points trim and the
        // dealer alert alike.
        if (changes.Count == 0)
            return; // nothing actually changed – nothing to report, nothing to do

        await SyncDraftInvoiceAsync(newItems ?? new List<VoucherItemLineInput>(), ct);
        await TrimPointsAsync(after, ct);

        // The dealer gets told plainly what changed and what their new total is.
        if (_order.PartyLedgerId is { } ledgerId)
        {
            // Cancellation still propagates; any other failure while building or adding the alert
            // is swallowed so the edit stands.
            try
            {
                // The total shown to the dealer is computed from the new lines, not the stored
                // order amounts.
                var value = await OrderChangeSummary.ValueAsync(
                    _db, _order.Id,
                    after.Select(l => (l.StockItemId, l.Amount)), ct);
                var paid = await OrderChangeSummary.PaidAsync(_db, _order.Id, ct);

                var (title, message) = OrderNotifications.OrderChangedForDealer(
                    _order.VoucherNumber,
                    OrderChangeSummary.Join(changes),
                    value.Total,
                    paid);

                await OrderNotifications.AddDealerAlertAsync(
                    _db, _order.CompanyId, ledgerId, _order.Id, title, message, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // An alert is not worth losing a confirmed edit over.
            }
        }
    }

    /// <summary>
    /// If the order carries a draft invoice, rewrites the invoice's lines to match so the edit
    /// holds when the invoice is later confirmed.
    /// </summary>
    private async Task SyncDraftInvoiceAsync(IReadOnlyList<VoucherItemLineInput> items, CancellationToken ct)
    {
        if (_order.ConvertedToInvoiceVoucherId is not { } invoiceId)
            return;

        var invoice = await _db.Vouchers.FirstOrDefaultAsync(v => v.Id == invoiceId, ct);

        // Once billed, the edit is refused upstream, so this is only about keeping a
        // still-draft invoice honest.
        if (invoice is null || invoice.Status != VoucherStatus.Draft)
            return;

        // Deletes run straight against the database, outside the change tracker, so the old
        // invoice lines go immediately while the new ones are only added when the caller saves.
        await _db.VoucherItemLines
            .Where(i => i.VoucherId == invoice.Id)
            .ExecuteDeleteAsync(ct);

        var lines = items.Select(l => invoice.AddItemLine(
                l.StockItemId, l.Quantity, l.Rate, l.Amount, l.Narration, false))
            .ToList();

        _db.VoucherItemLines.AddRange(lines);
        invoice.LastModifiedAtUtc = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// The points burn is based on the line total at checkout; if the new lines no longer
    /// support the full burn, the difference is returned to the customer and recorded.
    /// </summary>
    private async Task TrimPointsAsync(IReadOnlyList<OrderLineSnapshot> after, CancellationToken ct)
    {
        var checkout = await _db.OrderCheckouts
            .FirstOrDefaultAsync(c => c.SalesOrderVoucherId == _order.Id, ct);

        // Orders with no checkout record or no points discount have nothing to return.
        if (checkout is null || checkout.PointsDiscount <= 0)
            return;

        var heldPoints = await PartyOrderRules.PointsHeldOselvaVansync(_db, _order, ct);
        if (heldPoints <= 0)
            return;

        var newGross = after.Sum(l => l.Amount);
        // Points are judged against the gross after the offer discount, e.g. lines of 1,000 with
        // an offer of 200 leave 800 for the points discount to fit within.
        var (keptPoints, keptDiscount) =
            PartyOrderRules.TrimPoints(heldPoints, checkout.PointsDiscount, newGross - checkout.OfferDiscount);

        // Only a shortfall is handled; a larger order never takes more points.
        if (keptPoints >= heldPoints)
            return; // the order still supports its burn

        // The offer is passed back unchanged so only the points part of the discount moves.
        checkout.Reprice(checkout.OfferTitle, checkout.OfferDiscount, keptDiscount);

        // Without a ledger on the checkout the discount is still repriced, but no points
        // transaction is written.
        if (checkout.LedgerId is { } ledgerId)
        {
            // The returned amount is the difference between held and kept points, recorded as a
            // reversal against the order so the credit carries its reason.
            _db.RewardPointTransactions.Add(new RewardPointTransaction(
                _order.CompanyId, ledgerId, heldPoints - keptPoints,
                RewardPointTransactionType.CreditNoteReversal, _order.Id,
                $"Points returned: order {_order.VoucherNumber} was altered and now costs less"));
        }
    }
}
