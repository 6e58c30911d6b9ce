namespace ElraTro.Desktop.Core.Printing;

/// <summary>
/// POS bill tax-line grouping: per-rate tax ledger lines are consolidated into one line per tax head.
/// </summary>
public static class PosTaxLines
{
    /// <summary>
    /// Print order of grouped heads; unmatched names sort after these, keeping their input order.
    /// </summary>
    static readonly string[] Heads = ["CGST", "SGST", "UTGST", "IGST", "CESS", "TCS"];

    /// <summary>Tax head a ledger name carries (CGST/SGST/UTGST/IGST/CESS/TCS); null if none.</summary>
    public static string? HeadOf(string ledgerName)
    {
        // Uppercased so matching ignores case, e.g. "Output cgst 9%" gives CGST.
        var n = (ledgerName ?? string.Empty).ToUpperInvariant();
        // UTGST is tested before CGST and SGST because "UTGST" contains "GST" but not "CGST";
        // order matters for names holding several heads, e.g. "CGST+SGST" maps to CGST. A null
        // name becomes empty and yields null.
        return n.Contains("UTGST") ? "UTGST"
            : n.Contains("CGST") ? "CGST"
            : n.Contains("SGST") ? "SGST"
            : n.Contains("IGST") ? "IGST"
            : n.Contains("CESS") ? "CESS"
            : n.Contains("TCS") ? "TCS"
            : null;
    }

    /// <summary>Group per-rate tax lines into one amount per tax head (CGST, SGST, UTGST, IGST, CESS, TCS, then others), zero-amount heads dropped.</summary>
    public static IReadOnlyList<(string Mode, decimal Amount)> Group(
        IEnumerable<(string Mode, decimal Amount)> lines)
        => lines.Select(l => (Mode: HeadOf(l.Mode) ?? l.Mode.Trim(), l.Amount))
            .GroupBy(l => l.Mode, StringComparer.OrdinalIgnoreCase)
            .Select(g => (Mode: g.Key, Amount: g.Sum(x => x.Amount)))
            .Where(g => g.Amount != 0)
            .OrderBy(g => Array.IndexOf(Heads, g.Mode) is var i && i >= 0 ? i : Heads.Length)
            .ToList();
}
