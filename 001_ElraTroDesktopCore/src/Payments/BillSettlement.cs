namespace ElraTro.Desktop.Core.Payments;

/// <summary>
/// Pending-bill maths for the bill allocation sheet. It has no UI dependencies, so it can be
/// unit-tested on its own.
/// </summary>
public static class BillSettlement
{
    /// <summary>
    /// Halves round away from zero, so 2.345 becomes 2.35 and -2.345 becomes -2.35, rather than to
    /// the nearest even digit.
    /// </summary>
    public static decimal Round2(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>Reference comparison key: trimmed and case-blind (PINV-0042 == pinv-0042).</summary>
    public static string Key(string reference) => (reference ?? string.Empty).Trim().ToLowerInvariant();

    /// <summary>
    /// Open bills oldest first. Sorts by <see cref="OpenBill.BillDate"/> (or the due date when it is
    /// missing), then by due date, then by reference. Bills with no dates at all sort first.
    /// </summary>
    public static IReadOnlyList<OpenBill> OldestFirst(IEnumerable<OpenBill> bills)
        => bills
            .OrderBy(b => b.BillDate ?? b.DueDate ?? DateOnly.MinValue)
            .ThenBy(b => b.DueDate ?? DateOnly.MinValue)
            .ThenBy(b => b.Reference, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// FIFO: fill each bill in oldest-first order with as much of <paramref name="amount"/> as remains.
    /// Bills with nothing pending are skipped, and allocation stops once the amount is used up.
    /// </summary>
    public static IReadOnlyList<BillShare> AllocateOldestFirst(IEnumerable<OpenBill> bills, decimal amount)
    {
        // Rounded once up front so each share and the leftover stay at two decimals. A zero or
        // negative amount yields no shares.
        var remaining = Round2(amount);
        var shares = new List<BillShare>();
        foreach (var bill in OldestFirst(bills))
        {
            if (remaining <= 0m)
                break;
            // A bill with zero or negative pending gives a take of zero or less and is skipped
            // rather than added.
            var take = Math.Min(Round2(bill.Pending), remaining);
            if (take <= 0m)
                continue;
            shares.Add(new BillShare(bill.Reference, take));
            // Example: 100 against bills pending 60 and 70 gives shares of 60 and 40, and
            // allocation stops with 0 left.
            remaining = Round2(remaining - take);
        }
        return shares;
    }

    /// <summary>
    /// The amount to record against a bill that is about to be created. When the line's amount
    /// follows the bills, this is everything still pending on the bill. Otherwise it is the pending
    /// amount capped at what the line has not already applied. It is never negative.
    /// </summary>
    public static decimal ShareForNewBill(decimal pending, decimal lineAmount, decimal alreadyApplied, bool amountFollowsBills)
    {
        var owed = Round2(pending);
        if (amountFollowsBills)
            return Math.Max(0m, owed);
        // Example: pending 500, line 300, already applied 120 gives min(500, 180) = 180.
        // Over-application floors at 0.
        return Math.Max(0m, Math.Min(owed, Round2(lineAmount - alreadyApplied)));
    }

    /// <summary>
    /// The part of the line amount that the shares do not cover. Returns zero when there are no
    /// shares or nothing is left over.
    /// </summary>
    public static decimal Advance(IEnumerable<BillShare> shares, decimal lineAmount)
    {
        var list = shares.ToList();
        // With no shares, the whole line is not reported as an advance. It returns 0.
        if (list.Count == 0)
            return 0m;
        // Example: line 250 with shares 100 and 120 gives an advance of 30. When the shares exceed
        // the line, the result is 0.
        var over = Round2(Round2(lineAmount) - list.Sum(s => Round2(s.Amount)));
        return over > 0 ? over : 0m;
    }

    /// <summary>
    /// A fresh reference for a new advance (<c>ADV-yyyyMMdd-XXXX</c>). The alphabet leaves out
    /// characters that are easily confused with each other.
    /// </summary>
    public static string NewAdvanceReference(DateTime now, Random? random = null)
    {
        var r = random ?? Random.Shared;
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        // Four picks from a 32-character alphabet give 32^4 = 1,048,576 suffixes per day.
        // Uniqueness is not checked here.
        var suffix = new string(Enumerable.Range(0, 4).Select(_ => alphabet[r.Next(alphabet.Length)]).ToArray());
        return $"ADV-{now:yyyyMMdd}-{suffix}";
    }
}
