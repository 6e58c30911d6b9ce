namespace BranoRel.Application.Features.BranchSync.HqDashboard;

/// <summary>
/// Nets ledger lines per transaction for the HQ decision views.
/// </summary>
internal static class Entries
{
    /// <summary>
    /// Per party ledger: the summed net of its vouchers' main lines and the number of those vouchers.
    /// A voucher counts when it has a main line and no excluded line; its party is the largest
    /// non-main line on the side opposite the main net. The net is debit-positive for suppliers and
    /// credit-positive otherwise, so a return takes value back.
    /// </summary>
    public static Dictionary<Guid, (decimal, decimal)> TransactionNetsFromLedgerLines<T>(
        IEnumerable<T> lines,
        Func<T, Guid> voucherOf,
        Func<T, decimal> debitOf,
        Func<T, Guid?> ledgerOf,
        Func<T, bool> isMain,
        Func<T, bool> isExcluded,
        bool suppliers)
    {
        var result = new Dictionary<Guid, (decimal, decimal)>();
        foreach (var voucher in lines.GroupBy(voucherOf))
        {
            var ls = voucher.ToList();
            if (!ls.Any(isMain) || ls.Any(isExcluded)) continue;
            var net = ls.Where(isMain).Sum(debitOf);
            if (net == 0m) continue;
            var party = ls
                .Where(l => !isMain(l) && ledgerOf(l) is not null && Math.Sign(debitOf(l)) == -Math.Sign(net))
                .OrderByDescending(l => Math.Abs(debitOf(l)))
                .Select(ledgerOf)
                .FirstOrDefault();
            if (party is not { } p) continue;
            var value = suppliers ? net : -net;
            var (sum, count) = result.GetValueOrDefault(p);
            result[p] = (sum + value, count + 1);
        }
        return result;
    }
}
