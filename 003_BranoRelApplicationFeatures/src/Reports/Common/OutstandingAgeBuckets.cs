namespace BranoRel.Application.Features.Reports.Common;

/// <summary>
/// The standard outstanding-report aging buckets, plus custom day ranges.
/// Buckets are "0-7", "8-15", "16-30", "31-60", "61-90" and the open-ended "90+".
/// </summary>
public static class OutstandingAgeBuckets
{
    /// <summary>
    /// Custom-range prefix: <c>"custom:65-90"</c> denotes the bucket 65–90 days
    /// overdue; <c>"custom:91-"</c> is open-ended.
    /// </summary>
    public const string CustomPrefix = "custom:";

    public sealed record Bucket(string Key, string Label, int From, int? To)
    {
        /// <summary>
        /// True when an overdue-day count falls in this bucket (inclusive
        /// bounds); a null or negative count reads as 0.
        /// </summary>
        public bool Contains(int? overdueDays)
        {
            // Clamping puts null and negative counts in the bucket that starts at 0 ("0-7").
            var d = Math.Max(0, overdueDays ?? 0);
            return d >= From && (To is null || d <= To);
        }
    }

    /// <summary>Shared display buckets.</summary>
    public static readonly IReadOnlyList<Bucket> All = new[]
    {
        new Bucket("0-7", "0 to 7 days", 0, 7),
        new Bucket("8-15", "8 to 15 days", 8, 15),
        new Bucket("16-30", "16 to 30 days", 16, 30),
        new Bucket("31-60", "31 to 60 days", 31, 60),
        new Bucket("61-90", "61 to 90 days", 61, 90),
        new Bucket("90+", "Over 90 days", 91, null),
    };

    public static Bucket? Find(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        // The prefix and standard keys match ignoring case once trimmed.
        var k = key.Trim();
        return k.StartsWith(CustomPrefix, StringComparison.OrdinalIgnoreCase)
            ? ParseCustom(k)
            : All.FirstOrDefault(b => b.Key.Equals(k, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Parses a custom <c>from-to</c> range, with or without the
    /// <see cref="CustomPrefix"/>; an empty upper bound makes it open-ended.
    /// Returns null for malformed input.
    /// </summary>
    public static Bucket? ParseCustom(string key)
    {
        var body = key.StartsWith(CustomPrefix, StringComparison.OrdinalIgnoreCase)
            ? key[CustomPrefix.Length..]
            : key;
        // Splitting only at the first dash gives "65-90" → ["65","90"] and "91-" → ["91",""].
        // Input without a dash, or with a leading minus such as "-5-10", fails the checks below.
        var parts = body.Split('-', 2);
        if (parts.Length != 2 || !int.TryParse(parts[0], out var from) || from < 0) return null;

        int? to = null;
        if (!string.IsNullOrWhiteSpace(parts[1]))
        {
            // An upper bound equal to the lower bound is allowed, as a one-day range.
            if (!int.TryParse(parts[1], out var upper) || upper < from) return null;
            to = upper;
        }

        var label = to is null ? $"{from} days and above" : $"{from} to {to} days";
        // A null upper bound interpolates as empty, so an open-ended key reads "custom:91-". Find
        // parses that back to the same range.
        return new Bucket($"{CustomPrefix}{from}-{to}", label, from, to);
    }

    /// <summary>
    /// The standard bucket containing an overdue-day count. The last bucket
    /// (<c>90+</c>) is open-ended.
    /// </summary>
    public static Bucket Of(int? overdueDays) =>
        All.First(b => b.Contains(overdueDays));
}
