namespace BranoRel.Application.Common.Ordering;

/// <summary>
/// Orders voucher numbers like a human expects: <c>9</c> before <c>10</c>. The last run of digits is
/// compared numerically; the text before it is compared first as a case-insensitive prefix, and the
/// text after it last as a suffix. Null sorts first.
///
/// <para><b>Why not ordinal:</b> an ordinal string sort puts <c>VF10</c> ahead of <c>VF2</c>, because
/// <c>'1' &lt; '2'</c>.</para>
/// </summary>
public sealed class VoucherNumberComparer : IComparer<string?>
{
    /// <summary>
    /// The comparer holds no state, so one shared instance can be reused by every sort.
    /// </summary>
    public static readonly VoucherNumberComparer Instance = new();

    public int Compare(string? x, string? y)
    {
        // Null sorts before any string, and two nulls compare equal.
        if (ReferenceEquals(x, y)) return 0;
        if (x is null) return -1;
        if (y is null) return 1;

        var (px, dx, sx) = Split(x);
        var (py, dy, sy) = Split(y);

        // Prefix first, so "VF" and "VS" series never interleave whatever their numbers.
        var c = string.Compare(px, py, StringComparison.OrdinalIgnoreCase);
        if (c != 0) return c;

        // One side has no digits at all (e.g. "ENTRY") — ordinal breaks the tie; the side without digits sorts first.
        if (dx is null || dy is null)
            return (dx is null && dy is null)
                ? string.Compare(x, y, StringComparison.OrdinalIgnoreCase)
                : (dx is null ? -1 : 1);

        // Leading zeros are dropped, then the longer run of digits is the bigger number; this
        // avoids parsing, so digit runs too long for any integer type still compare. Example: "9"
        // has length 1 and "10" has length 2, so 9 sorts first.
        var cx = dx.TrimStart('0');
        var cy = dy.TrimStart('0');
        c = cx.Length.CompareTo(cy.Length);
        if (c == 0) c = string.CompareOrdinal(cx, cy);
        if (c == 0) c = dx.Length.CompareTo(dy.Length); // "5" before "05" — deterministic, though a true duplicate
        if (c != 0) return c;

        // A final ordinal compare keeps the order total, so values that differ only in case still
        // sort the same way every time.
        c = string.Compare(sx, sy, StringComparison.OrdinalIgnoreCase);
        return c != 0 ? c : string.CompareOrdinal(x, y);
    }

    /// <summary>
    /// Splits at the last run of digits. Example: "VF-2024-15A" gives ("VF-2024-", "15", "A").
    /// </summary>
    private static (string Prefix, string? Digits, string Suffix) Split(string s)
    {
        var end = -1;
        for (var i = s.Length - 1; i >= 0; i--)
            if (char.IsAsciiDigit(s[i]))
            {
                end = i;
                break;
            }

        // With no digits, the whole string is the prefix and the digits are null.
        if (end < 0) return (s, null, string.Empty);

        var start = end;
        while (start > 0 && char.IsAsciiDigit(s[start - 1])) start--;
        return (s[..start], s[start..(end + 1)], s[(end + 1)..]);
    }
}
