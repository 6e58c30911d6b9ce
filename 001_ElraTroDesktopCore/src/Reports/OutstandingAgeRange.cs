using System;
using System.Globalization;
using System.Linq;

namespace ElraTro.Desktop.Core.Reports;

/// <summary>
/// The Receivables/Payables "Outstanding" page's overdue-age filter, and the rule that matches an
/// outstanding document to it.
///
/// <para>
/// The range is expressed in <b>whole days since the Due Date</b>. Both bounds are <b>inclusive</b> and optional:
/// </para>
///
/// <list type="bullet">
///   <item><description>From 31, To 60 → documents overdue 31 to 60 days;</description></item>
///   <item><description>From 91, To <c>null</c> → documents overdue 91 days and above;</description></item>
///   <item><description>From <c>null</c>, To 60 → up to and including 60 days;</description></item>
///   <item><description>no From and no To → no filter at all (<see cref="None"/>).</description></item>
/// </list>
///
/// <para>
/// A document with no Due Date counts as 0 days overdue (so it shows up under ranges starting at zero
/// and is excluded from any range whose From is ≥ 1).
/// </para>
///
/// <para>
/// Pure by design, so it is unit-testable. A record, so two views comparing equal ranges compare
/// structurally rather than by reference.
/// </para>
/// </summary>
public sealed partial record OutstandingAgeRange(int? From, int? To)
{
    /// <summary>
    /// Parses one age bound from the page's text box:
    ///
    /// <list type="bullet">
    ///   <item><description>blank text → <c>null</c>, i.e. the bound is left off entirely;</description></item>
    ///   <item><description>a non-negative number → its whole days, fractional days rounded down;</description></item>
    ///   <item><description>anything else (<c>abc</c>, a negative number) →
    ///     <c>null</c> too, because a bound that cannot be parsed is simply not applied.</description></item>
    /// </list>
    /// </summary>
    public static int? ParseDays(string? text)
    {
        // Null and whitespace-only text both end up as a blank bound.
        var value = (text ?? string.Empty).Trim();
        // Invariant culture means "1,000.5" parses as 1000.5 whatever the machine locale is.
        // Values above int.MaxValue are rejected here so that the cast below cannot overflow.
        return value.Length == 0
               || !decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var days)
               || days < 0m
               || days > int.MaxValue
            ? null
            : decimal.Floor(days) is var whole
              ? (int)whole
              : null;
    }

    /// <summary>Parses both bounds using the page's forgiving rule (<see cref="ParseDays"/>).</summary>
    public static OutstandingAgeRange FromText(string? from, string? to)
        => new(ParseDays(from), ParseDays(to));

    /// <summary>
    /// Both bounds are set and <see cref="From"/> exceeds <see cref="To"/> — a contradictory range
    /// that the UI flags with inline guidance. This is an indicator, not a reset:
    /// <see cref="Contains"/> then matches every document.
    /// </summary>
    public bool IsInvalid => From is { } from && To is { } to && from > to;

    /// <summary>At least one bound is set; with neither, the range is <see cref="None"/>.</summary>
    public bool IsActive => From is not null || To is not null;

    /// <summary>
    /// The inclusive age window as a stable key for external caches; <see langword="null"/> when
    /// the filter is not active or the range <see cref="IsInvalid"/> — both
    /// states match every document.
    /// </summary>
    public string? Key =>
        IsActive && !IsInvalid ? $"custom:{From.GetValueOrDefault()}-{To?.ToString(CultureInfo.InvariantCulture)}" : null;

    /// <summary>
    /// Human-readable description of the window for the inline hint; "All ages" when no filter is
    /// active.
    /// </summary>
    public string Describe()
        => !IsActive ? "All ages"
           : To is null ? $"{From.GetValueOrDefault()} days and above"
           : $"{From.GetValueOrDefault()}–{To} days";

    /// <summary>
    /// The inline guidance text: a confirmation of the active window, or the inverted-range warning.
    /// </summary>
    public string Hint => IsInvalid ? "\"From\" must not be more than \"To\"." : $"Showing: {Describe()}";
    /// <summary>
    /// Whether a document with this many whole <paramref name="overdueDays"/> falls inside the range.
    /// A null bound is left off that end; a document with no Due Date checks as 0 days overdue.
    /// An inactive or <see cref="IsInvalid"/> range matches
    /// everything — an inverted range is an indicator, not a filter.
    /// </summary>
    public bool Contains(int? overdueDays)
    {
        // An inverted range does not filter anything; it only shows the warning in Hint.
        if (!IsActive || IsInvalid) return true;

        // A missing Due Date and a negative day count are both clamped to 0, so they fall only in
        // ranges whose From is null or 0.
        var days = Math.Max(0, overdueDays ?? 0);
        // Both ends are inclusive. With From 31 and To 60, day 31 and day 60 are both kept.
        return (From is null || days >= From.Value)
               && (To is null || days <= To.Value);
    }

    /// <summary>
    /// The page search box's rule: split the query on whitespace and keep a document when <i>every</i> word
    /// appears (ignoring case) somewhere in its combined text; a blank query keeps everything.
    /// </summary>
    public static bool MatchesSearch(string query, params string[] fields)
    {
        // A null separator array splits on any whitespace, and RemoveEmptyEntries drops the empty
        // words that runs of spaces would leave.
        var words = (query ?? string.Empty).Split(default(char[])!, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            return true;
        }

        // Fields are joined with a space so that a word cannot match across the boundary between
        // two adjacent fields. Null fields count as empty text.
        var hay = string.Join(' ', fields.Select(f => f ?? string.Empty));
        // Each word is a substring test, not a whole-word match, so "inv" matches "Invoice". Words
        // do not have to appear in query order.
        return words.All(w => hay.Contains(w, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>No age filter at all — the page matches every outstanding document.</summary>
    public static readonly OutstandingAgeRange None = new(null, null);
}
