namespace ElraTro.Desktop.Core.Payments;

/// <summary>
/// Turns one settlement into per-creditor payment lines spread across the paying funds.
/// The funds are drained in the order they are given.
/// </summary>
public static class PaymentFundSplitter
{
    /// <summary>
    /// Allocate creditor totals across funds and return one bucket per fund (same order as
    /// <paramref name="funds"/>), each holding that fund's slice of every creditor's total.
    /// </summary>
    public static List<(Guid FundId, List<(Guid CreditorId, decimal Amount)> Lines)> Split(
        IReadOnlyList<(Guid Id, decimal Available)> funds,
        IReadOnlyList<(Guid CreditorId, decimal Amount)> creditors)
    {
        var buckets = funds.Select(f => (f.Id, new List<(Guid, decimal)>())).ToList();
        if (buckets.Count == 0)
            return buckets;

        // Fill each fund in turn until it runs dry, then move on to the next one.
        var available = funds.Select(f => f.Available).ToArray();
        var fund = 0;
        foreach (var (creditorId, total) in creditors)
        {
            var remaining = total;
            // Amounts below half a cent count as settled, so float-free rounding leftovers don't
            // spin the loop.
            while (remaining > 0.004m)
            {
                // The fund index is shared across creditors, so a later creditor continues from
                // the fund where the previous one stopped.
                while (fund < available.Length && available[fund] <= 0.004m)
                    fund++;
                if (fund >= available.Length)
                {
                    // Every fund is used up: the rest lands on the first fund.
                    Add(buckets[0].Item2, creditorId, remaining);
                    break;
                }
                var take = Math.Round(Math.Min(remaining, available[fund]), 2, MidpointRounding.AwayFromZero);
                // A positive balance below half a cent rounds to a zero take. The fund is then
                // zeroed so the loop moves on.
                if (take <= 0m)
                {
                    available[fund] = 0m;
                    continue;
                }
                Add(buckets[fund].Item2, creditorId, take);
                available[fund] -= take;
                remaining -= take;
            }
        }
        return buckets;
    }

    private static void Add(List<(Guid, decimal)> lines, Guid creditorId, decimal amount)
    {
        // Repeated creditor ids are merged into one line per fund instead of being added twice.
        var existing = lines.FindIndex(l => l.Item1 == creditorId);
        if (existing >= 0)
            lines[existing] = (creditorId, lines[existing].Item2 + amount);
        else
            lines.Add((creditorId, amount));
    }
}
