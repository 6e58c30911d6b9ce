using System.Text;
using System.Text.RegularExpressions;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.MultiBranch;

/// <summary>
/// Keeps each branch's voucher numbers distinct from every other branch's and from
/// HQ's: this class only VALIDATES, DERIVES and STAMPS a branch's number series
/// prefix/suffix.
/// </summary>
public static class BranchNumberSeries
{
    /// <summary>GST's own invoice-number limit: a series prefix/suffix
    /// can never be longer than the whole thing it wraps.</summary>
    public const int MaxDocumentNumberLength = 16;

    /// <summary>Longest one part (prefix or suffix) can be, leaving room in the
    /// 16-character number for the other part and the sequence itself.</summary>
    public const int MaxPartLength = 8;

    /// <summary>
    /// Letters/digits/'/'/'-' only — the characters GST allows in an invoice number.
    /// </summary>
    private static readonly Regex Allowed = new("^[A-Z0-9/-]*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Removes spaces from and uppercases one of a series prefix/suffix;
    /// whitespace-only/null both mean "no prefix/suffix".</summary>
    public static string? Normalize(string? part)
    {
        // Spaces are removed anywhere in the part, not only at the ends, so " blr / " becomes
        // "BLR/".
        var trimmed = part?.Replace(" ", string.Empty).Trim().ToUpperInvariant();
        return string.IsNullOrWhiteSpace(trimmed) ? null : trimmed;
    }

    /// <summary>
    /// An "unsafe" combination — longer than the per-part limit, a character GST
    /// would reject, or (for a non-HQ branch) neither part set at all. Returns null
    /// when the pair is acceptable; otherwise a one-line reason a caller can show verbatim.
    /// </summary>
    public static string? Validate(string? prefix, string? suffix, bool isHeadquarters)
    {
        // Normalizing first means the empty check and the length check see the same stored form,
        // so "  " counts as absent and "blr/" passes the character check.
        prefix = Normalize(prefix);
        suffix = Normalize(suffix);

        // A branch with NO prefix AND no suffix would number its vouchers exactly like
        // HQ. HQ itself is the one place a plain numbering scheme is still right.
        if (!isHeadquarters && prefix == null && suffix == null)
        {
            return "Every branch needs a voucher number prefix or suffix (for example \"BLR/\"), so its invoice numbers never clash with HQ's or another branch's.";
        }

        // Prefix is checked before suffix, so when both are bad only the prefix's reason comes
        // back.
        foreach (var (part, label) in new[] { (prefix, "prefix"), (suffix, "suffix") })
        {
            if (part is null)
            {
                continue;
            }
            // The limit is applied to each part alone; a prefix and suffix of eight characters
            // each pass even though together they use the full 16.
            if (part.Length > MaxPartLength)
            {
                return $"The number {label} can be at most {MaxPartLength} characters (GST invoice numbers are at most {MaxDocumentNumberLength} characters in all).";
            }
            // The pattern is uppercase-only, which works only because Normalize already uppercased
            // the part.
            if (!Allowed.IsMatch(part))
            {
                return $"The number {label} may contain only letters, digits, '/' and '-' (the characters GST allows in an invoice number).";
            }
        }

        return null;
    }

    /// <summary>
    /// A prefix derived from the branch's own <c>BranchCode</c> (letters, digits and
    /// '-' only, at most six characters) + <c>/</c>. Null when the code contributes
    /// nothing usable.
    /// </summary>
    public static string? DefaultPrefix(string branchCode)
    {
        var safe = new StringBuilder();
        foreach (var ch in (branchCode ?? string.Empty).ToUpperInvariant())
        {
            // Anything else, such as '/', spaces or non-ASCII letters, is dropped, so "blr main"
            // gives "BLRMAIN" before truncation.
            if (ch is (>= 'A' and <= 'Z') or (>= '0' and <= '9') or '-')
            {
                safe.Append(ch);
            }
        }
        // Leading and trailing '-' are removed before the length test, so a code of only dashes or
        // symbols yields null.
        var cleaned = safe.ToString().Trim('-');
        // The cut to six characters plus '/' gives seven, within MaxPartLength; for example
        // "BANGALORE" becomes "BANGAL/".
        return cleaned.Length == 0 ? null : $"{(cleaned.Length > 6 ? cleaned[..6] : cleaned)}/";
    }

    /// <summary>
    /// Whether <paramref name="number"/> (trimmed) already carries <paramref name="prefix"/> +
    /// <paramref name="suffix"/> with something in between. False when neither side is
    /// actually set at all (nothing to carry).
    /// </summary>
    public static bool Carries(string? number, string? prefix, string? suffix)
    {
        prefix = Normalize(prefix);
        suffix = Normalize(suffix);
        // With no series there is nothing to detect, so Stamp then just returns the trimmed
        // number.
        if (prefix == null && suffix == null)
        {
            return false;
        }
        var trimmed = (number ?? string.Empty).Trim();
        // The comparison ignores case, while Stamp writes the uppercased parts, so "blr/12"
        // already counts as stamped for "BLR/".
        return (prefix is null || trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            && (suffix is null || trimmed.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            && trimmed.Length > (prefix?.Length ?? 0) + (suffix?.Length ?? 0);
    }

    /// <summary>
    /// Stamps <paramref name="number"/> with prefix + suffix if it doesn't already
    /// carry them: an already-stamped number is accepted unchanged, so stamping the
    /// same one twice never re-prefixes it.
    /// </summary>
    public static string Stamp(string? number, string? prefix, string? suffix)
    {
        var trimmed = (number ?? string.Empty).Trim();
        // When stamping adds the series, the result always uses the normalized prefix and suffix;
        // a null part adds nothing.
        return Carries(trimmed, prefix, suffix) ? trimmed : Normalize(prefix) + trimmed + Normalize(suffix);
    }

    /// <summary>
    /// Yields the prefix/suffix a voucher type should carry, given that type's own raw
    /// values, the series (<paramref name="seriesPrefix"/>/<paramref name="seriesSuffix"/>),
    /// and the series applied before (<paramref name="previousPrefix"/>/<paramref name="previousSuffix"/>).
    /// The previous candidate is checked before the series itself so that re-numbering
    /// under a NEW series first strips the OLD one rather than compounding both.
    /// </summary>
    public static (string? Prefix, string? Suffix) ApplyToType(
        string? typePrefix,
        string? typeSuffix,
        string? seriesPrefix,
        string? seriesSuffix,
        string? previousPrefix,
        string? previousSuffix)
    {
        seriesPrefix = Normalize(seriesPrefix);
        seriesSuffix = Normalize(seriesSuffix);
        previousPrefix = Normalize(previousPrefix);
        previousSuffix = Normalize(previousSuffix);
        var prefix = typePrefix ?? string.Empty;
        var suffix = typeSuffix ?? string.Empty;

        // Only the first matching candidate is stripped, and the previous series comes first. For
        // example previous "OLD/" and series "NEW/" turn "OLD/INV" into "NEW/INV" and not
        // "NEW/OLD/INV".
        foreach (var candidate in new[] { previousPrefix, seriesPrefix })
        {
            // The type's own value is not normalized, so the match depends on ignoring case rather
            // than on matching stored forms.
            if (candidate is not null && prefix.StartsWith(candidate, StringComparison.OrdinalIgnoreCase))
            {
                prefix = prefix[candidate.Length..];
                break;
            }
        }
        // Suffixes follow the same rule from the end: strip at most one of previous or series,
        // then append the series.
        foreach (var candidate in new[] { previousSuffix, seriesSuffix })
        {
            if (candidate is not null && suffix.EndsWith(candidate, StringComparison.OrdinalIgnoreCase))
            {
                suffix = suffix[..^candidate.Length];
                break;
            }
        }

        // When the series is unchanged, stripping and re-adding leaves the type value the same, so
        // applying twice has no further effect.
        prefix = (seriesPrefix ?? string.Empty) + prefix;
        suffix = suffix + (seriesSuffix ?? string.Empty);
        // An empty result becomes null so that "no prefix" has a single stored form.
        return (prefix.Length == 0 ? null : prefix, suffix.Length == 0 ? null : suffix);
    }

    /// <summary>
    /// HQ's own canonical form of a branch-assigned number: the number itself when it
    /// already carries the series, otherwise the branch code + "/" + the number.
    /// </summary>
    public static string HqNumber(string branchNumber, string branchCode, string? prefix, string? suffix)
        => Carries(branchNumber, prefix, suffix) ? branchNumber.Trim() : $"{branchCode}/{(branchNumber ?? string.Empty).Trim()}";

    /// <summary>Indian financial year start (1 Apr): 1 Jan..31 Mar belongs to the
    /// financial year that started the PREVIOUS calendar year.</summary>
    public static DateOnly FinancialYearStart(DateOnly date)
        => new(date.Month >= 4 ? date.Year : date.Year - 1, 4, 1);
}
