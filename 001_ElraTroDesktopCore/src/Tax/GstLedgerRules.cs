namespace ElraTro.Desktop.Core.Tax;

/// <summary>
/// How a company maintains its GST ledgers, read from its own ledger names. Indian
/// companies keep either split ledgers (CGST / SGST / IGST) or a single combined ledger;
/// which one a company uses is decided by whether a combined ledger exists.
/// </summary>
public static class GstLedgerRules
{
    public enum Head
    {
        None,
        Central,     // CGST
        State,       // SGST / UTGST
        Integrated,  // IGST
        Combined     // GST (no CGST/SGST/IGST split)
    }

    public static Head Classify(string? name)
    {
        // Null, blank and whitespace-only names all classify as None.
        var n = (name ?? string.Empty).Trim().ToLowerInvariant();
        if (n.Length == 0) return Head.None;
        // Order matters: "igst" is tested before "gst", and "sgst"/"cgst" before the bare "gst",
        // so a name like "Input IGST" never falls through to Combined.
        if (n.Contains("igst") || n.Contains("integrated")) return Head.Integrated;
        if (n.Contains("cgst") || n.Contains("central tax")) return Head.Central;
        if (n.Contains("sgst") || n.Contains("utgst") || n.Contains("state tax") || n.Contains("ut tax")) return Head.State;
        // Cess, TDS and TCS ledgers also contain "gst" in their names but are not GST heads, so
        // they stay None.
        if (n.Contains("gst") && !n.Contains("cess") && !n.Contains("tds") && !n.Contains("tcs")) return Head.Combined;
        return Head.None;
    }

    /// <summary>
    /// For a bill direction, the tax ledgers that may carry GST of that receivable/payable:
    /// purchase side → Input ledgers; sale side → Output ledgers. Ledgers of the other
    /// direction are dropped; when none name this direction, the rest are returned, and when
    /// nothing is left at all, the full list.
    /// </summary>
    public static List<T> ForBillSide<T>(
        IEnumerable<T> ledgers,
        Func<T, string> name,
        bool purchaseSide)
    {
        var all = ledgers.ToList();
        var own = purchaseSide ? "input" : "output";
        var other = purchaseSide ? "output" : "input";

        // A ledger naming neither direction stays in the set, so generic ledgers are kept for both
        // sides.
        var ownSet = all.Where(l =>
        {
            var n = name(l);
            return !n.Contains(other, StringComparison.OrdinalIgnoreCase);
        }).ToList();

        var matching = ownSet.Where(l => name(l).Contains(own, StringComparison.OrdinalIgnoreCase)).ToList();

        // Fallback order: ledgers naming this side, else ones not naming the other side, else
        // everything, so the result is never empty unless the input is.
        if (matching.Count > 0) return matching;
        if (ownSet.Count > 0) return ownSet;
        return all;
    }

    /// <summary>
    /// True when the company keeps split ledgers but some head is missing.
    /// </summary>
    public static bool Incomplete(IEnumerable<string?> taxLedgerNames)
    {
        var heads = taxLedgerNames.Select(Classify).ToHashSet();
        // Any combined ledger makes the set complete even if split ledgers exist alongside it.
        if (heads.Contains(Head.Combined)) return false; // single GST ledger - self-consistent
        return !(heads.Contains(Head.Central) && heads.Contains(Head.State) && heads.Contains(Head.Integrated));
    }

    /// <summary>
    /// Splits a tax total into CGST + SGST pieces that always add back to the total:
    /// half rounds away from zero, the remainder goes to SGST.
    /// </summary>
    public static (decimal Cgst, decimal Sgst) SplitHalves(decimal tax)
    {
        // Example: 10.05 → CGST 5.03 (5.025 rounds away from zero), SGST 5.02; the subtraction
        // keeps the pair summing exactly to the total. Negative totals split the same way with
        // signs kept.
        var c = Math.Round(tax / 2m, 2, MidpointRounding.AwayFromZero);
        return (c, tax - c);
    }
}
