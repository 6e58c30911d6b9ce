namespace BranoRel.Application.Features.Vouchers.Commands;

using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Loyalty;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Shared pieces of the sales-order life cycle: reading the cancellation reason back out of an
/// order's narration, returning loyalty points the order redeemed, and refusing to delete an
/// order that still has payments recorded against it.
/// </summary>
public static class SalesOrderCancellation
{
    /// <summary>
    /// Where the user's typed reason starts in an order's <c>Narration</c> once it's been
    /// cancelled/rejected.
    /// </summary>
    private const string CancelledMarker = "Cancelled: ";

    /// <summary>
    /// Pulls the user's typed cancellation/rejection reason out of an order's <c>Narration</c>:
    /// the text after the last "Cancelled: " marker, trimmed.
    ///
    /// Falls back to <c>null</c> if the narration is blank, the marker isn't there, or nothing
    /// follows it.
    /// </summary>
    public static string? ReasonFrom(string? narration)
    {
        // Whitespace-only narration counts as blank here, so it never reaches the marker search.
        if (string.IsNullOrWhiteSpace(narration)) return null;

        // The last marker wins, so if an order was cancelled more than once the newest reason is
        // returned. Ordinal match means the marker's case and spacing must be exact.
        var i = narration.LastIndexOf(CancelledMarker, StringComparison.Ordinal);
        if (i < 0) return null;

        // For "Note. Cancelled:  late stock " the reason is "late stock".
        var reason = narration[(i + CancelledMarker.Length)..].Trim();
        return reason.Length == 0 ? null : reason;
    }

    /// <summary>
    /// Puts back the points `order` redeemed, so a cancelled order doesn't leave the customer
    /// short of them.
    ///
    /// Looks at every loyalty movement recorded against the order. The amount to return is what
    /// the redemption lines took, less whatever positive non-redemption lines already credited
    /// back. If that comes to nothing, nothing is written, so running it twice writes one
    /// `SaleReturn` line, not two.
    ///
    /// Returns the amount of the `SaleReturn` line it wrote (0 if there was nothing to write).
    /// </summary>
    public static async Task<int> ReturnRedeemedPointsAsync(
        IApplicationDbContext db, Voucher order, CancellationToken ct)
    {
        var movements = await db.RewardPointTransactions
            .Where(t => t.CompanyId == order.CompanyId && t.SourceVoucherId == order.Id)
            .Select(t => new { t.LedgerId, t.Points, t.TransactionType })
            .ToListAsync(ct);

        // Without a redemption line there is nothing to return, and no query result can create a
        // SaleReturn.
        var redemptions = movements.Where(m => m.TransactionType == RewardPointTransactionType.Redemption).ToList();
        if (redemptions.Count == 0) return 0;

        // Redemption lines carry negative points, so negating their sum gives a positive total:
        // lines of -30 and -20 give 50.
        var redeemed = -redemptions.Sum(m => m.Points);
        // Only positive non-redemption lines count as already returned; any earlier SaleReturn for
        // this order lands here, which keeps a second run from writing again.
        var returned = movements
            .Where(m => m.TransactionType != RewardPointTransactionType.Redemption && m.Points > 0)
            .Sum(m => m.Points);
        // With 50 redeemed and 50 already returned, net is 0 and nothing is added.
        var net = redeemed - returned;
        if (net <= 0) return 0;

        // The line is only added to the context; the caller's save writes it. The ledger of the
        // first redemption line receives the points.
        db.RewardPointTransactions.Add(new RewardPointTransaction(
            order.CompanyId,
            redemptions[0].LedgerId,
            net,
            RewardPointTransactionType.CreditNoteReversal,
            sourceVoucherId: order.Id,
            narration: $"Points returned: order {order.VoucherNumber} was cancelled"));
        return net;
    }

    /// <summary>
    /// Refuses to delete `order` while `OrderPayment` rows are recorded against it.
    ///
    /// Counts only payments that are `OrderPaymentStatus.Received` and not `Cancelled` on the
    /// reconciliation side; if any amount remains, a <see cref="ConflictException"/> asks the
    /// user to cancel the order instead.
    /// </summary>
    public static async Task EnsureNoPaymentsAsync(
        IApplicationDbContext db, Voucher order, CancellationToken ct)
    {
        var paid = await db.OrderPayments
            .Where(p => p.CompanyId == order.CompanyId
                && p.SalesOrderVoucherId == order.Id
                && p.Status == OrderPaymentStatus.Received
                && p.ReconStatus != PaymentReconStatus.NotCredited)
            .SumAsync(p => (decimal?)p.Amount, ct);
        // A null sum means no matching rows; zero or a negative total still allows the delete.
        if ((paid ?? 0m) > 0m)
        {
            throw new ConflictException(
                $"{order.VoucherNumber} has payments of Rs. {paid!.Value:N2} recorded against it, so "
                + "it cannot be deleted. Cancel it instead, then settle the payment with the customer.");
        }
    }
}
