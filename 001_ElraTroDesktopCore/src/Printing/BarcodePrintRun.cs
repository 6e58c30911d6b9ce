using System.Globalization;

namespace ElraTro.Desktop.Core.Printing;

/// <summary>
/// Pure rules behind the print-labels dialog, kept out of the UI so they are unit-testable.
/// </summary>
public static class BarcodePrintRun
{
    /// <summary>
    /// MRP as typed. Blank means "not shown" (nullable on purpose); garbage is reported rather than
    /// silently dropped, because the printed label is read and trusted.
    /// </summary>
    public static (bool valid, decimal? mrp) ParseMrp(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return (true, null);
        // The invariant culture reads a decimal point, so "12,50" parses as 1250 because the comma
        // is taken as a group separator. Negative values are rejected.
        if (!decimal.TryParse(text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) || v < 0m)
            return (false, null);
        return (true, v);
    }

    /// <summary>First reason the run cannot start, or null when it can.</summary>
    public static string? Problem(string? mrpText, DateTime? mfgDate, DateTime? expDate)
    {
        if (!ParseMrp(mrpText).valid)
            return "MRP must be a number (or leave it blank).";
        // Only calendar days are compared, so an expiry on the same day as manufacture is allowed.
        if (mfgDate is { } mfg && expDate is { } exp && exp.Date < mfg.Date)
            return "Expiry date is before the manufacturing date.";
        return null;
    }

    /// <summary>
    /// Collapse the UI's repeated selections to one entry per item with the summed label count.
    /// Lines without an item, a code or a positive count are skipped. FIRST-OCCURRENCE order kept.
    /// </summary>
    public static IReadOnlyList<(Guid id, int copies)> Lines(IEnumerable<(Guid id, string code, int copies)> lines)
    {
        var list = new List<(Guid id, int copies)>();
        foreach (var (id, code, copies) in lines)
        {
            // A skipped line never reaches the list, so it cannot set an item's first position.
            if (id == Guid.Empty || copies <= 0 || string.IsNullOrWhiteSpace(code))
                continue;
            // This is a linear search per line, which is quadratic in the number of distinct
            // items.
            var at = list.FindIndex(t => t.id == id);
            if (at < 0)
                list.Add((id, copies));
            else
                list[at] = (list[at].id, list[at].copies + copies);
        }
        return list;
    }
}
