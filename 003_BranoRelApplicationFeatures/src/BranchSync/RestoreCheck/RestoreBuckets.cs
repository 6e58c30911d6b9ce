namespace BranoRel.Application.Features.BranchSync.RestoreCheck;

/// <summary>One month's restore picture: voucher count, debit-equals-credit total, and the order-free content digest.</summary>
public sealed record RestoreMonthBucket(string Month, int Count, decimal DebitTotal, string Digest);

public static class RestoreBuckets
{
    /// <summary>Month buckets, ordered by month, from (date, debit total, fingerprint) rows.</summary>
    public static List<RestoreMonthBucket> Build(IEnumerable<(DateOnly Date, decimal DebitTotal, string Fingerprint)> live) =>
        live.GroupBy(v => VoucherFingerprint.Month(v.Date)).OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => new RestoreMonthBucket(g.Key, g.Count(), g.Sum(x => x.DebitTotal), VoucherFingerprint.MonthDigest(g.Select(x => x.Fingerprint))))
            .ToList();
}
