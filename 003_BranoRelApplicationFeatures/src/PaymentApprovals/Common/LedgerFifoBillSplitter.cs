namespace BranoRel.Application.Features.PaymentApprovals.Common;

/// <summary>
/// Builds the pending-balance "bill" rows for a Creditors ledger and splits a single
/// total balance into oldest-first pending amounts (FIFO settlement).
///
/// <para>A ledger's <c>CurrentBalance</c> roll-up is authoritative for the total, so
/// per-bill rows are optional detail — but the figures must reconcile.
/// <see cref="SplitCreditorBalance"/> enforces that reconciliation for a CREDITOR
/// (positive closing: supplier balance we owe): the bills are the opening credit plus
/// every vendor purchase in date order, and later debits (vendor payments) settle the
/// earliest bills first until the payment is used up.</para>
///
/// <para><b>Settling the oldest bills first is deliberate convention.</b> A payment
/// instruction carries no "for bill X" reference, and a plain Purchase voucher likewise
/// carries no reference, so the zero-UI option is FIFO.</para>
///
/// <para><b>Advance handling (debit closing):</b> when the closing is a DEBIT (supplier
/// owes you on advance), every bill is settled. Any balance that reconciles to zero
/// or negative produces an empty bill list; <c>CurrentBalance</c> remains the authoritative net.</para>
/// </summary>
public static class LedgerFifoBillSplitter
{
    /// <param name="openingBalance">Opening balance magnitude (absolute value).</param>
    /// <param name="openingBalanceType">
    /// A credit opening becomes the first bill; a debit opening is an advance that settles later bills.
    /// </param>
    /// <param name="lines">
    /// The period's lines as (date, label, type, amount) tuples. When the type is
    /// <see cref="BranoRel.Domain.Enums.BalanceType.Credit"/>, the line is a bill; otherwise it is a payment
    /// that settles the oldest pending bills first.
    /// </param>
    public static List<FifoBillLine> SplitCreditorBalance(
        decimal openingBalance,
        BranoRel.Domain.Enums.BalanceType openingBalanceType,
        IReadOnlyList<(DateOnly Date, string Label, BranoRel.Domain.Enums.BalanceType Type, decimal Amount)> lines)
    {
        // Each entry keeps the bill's original amount beside what is still unpaid, so settling a
        // bill only ever lowers Remaining.
        var working = new List<(DateOnly? Date, string Label, decimal Original, decimal Remaining)>();
        var pendingPayments = 0m;

        // The opening is stored as a magnitude, so its sign comes from its type: a credit opening
        // is owed, a debit opening is an advance.
        var signedOpening = openingBalanceType == BranoRel.Domain.Enums.BalanceType.Credit
            ? openingBalance
            : -openingBalance;
        if (signedOpening > 0)
        {
            working.Add((null, "Opening Balance", signedOpening, signedOpening));
        }
        else if (signedOpening < 0)
        {
            // A debit opening is treated like an early payment and is used up by the first bills
            // in date order.
            pendingPayments += -signedOpening;
        }

        // Sorting by date and then label makes "oldest" well defined, so the same input always
        // gives the same split even when dates tie.
        foreach (var l in lines.OrderBy(l => l.Date).ThenBy(l => l.Label))
        {
            if (l.Type == BranoRel.Domain.Enums.BalanceType.Credit)
            {
                var remaining = l.Amount;
                // Payments made before any bill existed are consumed here as soon as a bill
                // arrives. The 0.005 threshold ignores sub-cent leftovers.
                if (pendingPayments > 0.005m)
                {
                    var used = Math.Min(pendingPayments, remaining);
                    pendingPayments -= used;
                    remaining -= used;
                }
                // A bill fully covered by an earlier advance is never listed, so the result holds
                // only bills with money still due.
                if (remaining > 0.005m)
                    working.Add((l.Date, l.Label, l.Amount, remaining));
                continue;
            }

            // Whatever a payment cannot settle becomes an advance against later bills. Example:
            // bills of 100 and 50 followed by a payment of 180 leave 30 pending.
            pendingPayments += ApplyPayment(working, l.Amount);
        }

        // Rows paid down to within half a cent are dropped. If every bill is settled, the result
        // is an empty list.
        return working
            .Where(w => w.Remaining > 0.005m)
            .Select(w => new FifoBillLine(w.Label, w.Date, w.Original, w.Remaining))
            .ToList();
    }

    /// <summary>Settles <paramref name="amount"/> against the oldest pending bills (FIFO) and returns the unapplied payment amount (advance).</summary>
    private static decimal ApplyPayment(
        List<(DateOnly? Date, string Label, decimal Original, decimal Remaining)> working,
        decimal amount)
    {
        var unapplied = amount;
        // Stops once the payment is used up. Bills are walked in insertion order, which is date
        // order.
        for (var i = 0; i < working.Count && unapplied > 0; i++)
        {
            var (date, label, original, remaining) = working[i];
            // Bills that are already settled are skipped, so only the oldest unpaid bill absorbs
            // the next amount.
            if (remaining <= 0) continue;
            var apply = Math.Min(remaining, unapplied);
            working[i] = (date, label, original, remaining - apply);
            unapplied -= apply;
        }
        return unapplied;
    }

    public record FifoBillLine(string Label, DateOnly? BillDate, decimal OriginalAmount, decimal RemainingAmount);
}
