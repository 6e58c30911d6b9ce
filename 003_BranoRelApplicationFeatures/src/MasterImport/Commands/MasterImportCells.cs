using System.Text.RegularExpressions;

namespace BranoRel.Application.Features.MasterImport.Commands;

/// <summary>
/// Excel-quirk repair for master uploads — Excel habits get repaired, never rejected.
/// </summary>
public static class MasterImportCells
{
    /// <summary>
    /// First non-blank value among a set of aliases. Keys are matched with every "*",
    /// space and "_" stripped and lower-cased, so "GST %", "Gst%" and "gst_percent" —
    /// and a header row's mandatory star ("*Product Name") — all resolve. Blank and
    /// N/A cells count as missing.
    /// </summary>
    public static string Get(Dictionary<string, string> row, params string[] keys)
    {
        static string Norm(string s) =>
            s.Replace("*", "").Replace(" ", "").Replace("_", "").Trim().ToLowerInvariant();

        // Aliases are tried in the order passed, so the first key has priority over later ones.
        foreach (var key in keys)
        {
            var want = Norm(key);
            foreach (var kv in row)
            {
                // Blank cells are skipped so a later duplicate-normalising header or the next
                // alias can still supply a value.
                if (Norm(kv.Key) != want || string.IsNullOrWhiteSpace(kv.Value)) continue;
                // A template's explanation rows use "N/A" — a genuine blank, not a value.
                // Dropped here so every downstream reads it as "not given".
                var clean = kv.Value.Trim();
                if (clean.Equals("N/A", StringComparison.OrdinalIgnoreCase)
                    || clean.Equals("NA", StringComparison.OrdinalIgnoreCase)) continue;
                return clean;
            }
        }
        // Empty string, not null, means "not given" for every caller.
        return string.Empty;
    }

    /// <summary>
    /// The before-tax rate of a batch-pricing row, from the typed "Rate Excl GST" and the
    /// inclusive price (what a purchase or sales line actually pays).
    ///
    /// Without an inclusive price (or with a negative one) the typed base is returned as it is.
    /// Without a typed base the rate is derived from the inclusive price, divided back out by
    /// its GST% and rounded to 4dp.
    ///
    /// ANCHOR RULE: when both are given, the typed base wins — a re-export's "Rate Excl GST" is the
    /// stored rate, and recomputing it from the rounded inclusive price would drift off it.
    /// TAMPER GUARD: if the typed base equals the stored base but the inclusive price does NOT tally
    /// with stored base × (1 + stored GST%) within 0.01, the inclusive price was changed and is
    /// authoritative. Pass the stored group's own values; a fresh group passes nothing.
    /// </summary>
    public static decimal? RateBeforeTax(decimal? baseRate, decimal? inclRate, decimal? gstPercent,
        decimal? storedBase = null, decimal? storedGstPercent = null)
    {
        // A missing or negative inclusive price gives nothing to derive from, so the typed base
        // (possibly null) stands.
        if (inclRate is null || inclRate < 0) return baseRate;
        // Example: inclusive 118 at 18% gives 118 / 1.18 = 100.0000; a null GST% treats the price
        // as untaxed.
        var excl = Math.Round(inclRate.Value / (1m + (gstPercent ?? 0m) / 100m), 4, MidpointRounding.AwayFromZero);
        if (baseRate is null) return excl;

        // Round-trip detection against the STORED group.
        if (storedBase is not null)
        {
            // Without a stored group the typed base always wins when both values are given.
            var s = storedBase.Value;
            // The guard only runs when the typed base exactly equals the stored one; any edited
            // base keeps the anchor rule.
            if (baseRate.Value == s)
            {
                // The inclusive price the stored rate grosses up to.
                var reconciled = Math.Round(s * (1m + (storedGstPercent ?? 0m) / 100m), 2, MidpointRounding.AwayFromZero);
                // Base untouched but the inclusive price moved → the inclusive price wins.
                if (Math.Abs(reconciled - inclRate.Value) > 0.01m)
                    return excl;
            }
        }
        // Both given and either the base was edited or the inclusive price still tallies with it:
        // the typed base is kept.
        return baseRate;
    }

    /// <summary>
    /// Canonical inclusive price from a before-tax rate and its GST% — the same grossing-up
    /// RateBeforeTax above inverts. Rounded to 2dp.
    /// </summary>
    public static decimal InclusiveOf(decimal rate, decimal? gstPercent) =>
        Math.Round(rate * (1m + (gstPercent ?? 0m) / 100m), 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// An HSN code is always a string. Spaces are removed, and numeric forms that come from a
    /// spreadsheet are repaired back to plain digits, not rejected: a whole number read back as
    /// a decimal ("87081000.0") loses its ".0", and a dotted code ("8708.10.00") loses its dots.
    /// Excel also stores "01043000" as the number 1043000, stripping the leading zero, so an
    /// all-digit code of 3, 5 or 7 digits gets its leading zero restored.
    ///
    /// restoredZero: set when a leading zero was added, so the conversion is disclosed rather
    /// than silent.
    /// </summary>
    public static string Hsn(string raw, out bool restoredZero)
    {
        restoredZero = false;
        var hsn = (raw ?? string.Empty).Replace(" ", "").Trim();

        // Excel's float→text artifact: a whole number read back as a decimal.
        if (Regex.IsMatch(hsn, @"^\d+\.0+$")) hsn = hsn[..hsn.IndexOf('.')];

        // A dotted code ("8708.10.00") becomes plain digits ("87081000").
        if (Regex.IsMatch(hsn, @"^\d+(\.\d+)+$")) hsn = hsn.Replace(".", "");

        // Runs after dot removal, so "870.10" becomes "87010" and then "087010". Even lengths and
        // non-digit codes are never padded.
        if (hsn.Length is 3 or 5 or 7 && hsn.All(char.IsDigit))
        {
            hsn = "0" + hsn;
            restoredZero = true;
        }
        return hsn;
    }

    /// <summary>
    /// A stray fraction from a percent-aware column ("0.18") is repaired to its percent (18)
    /// when that is a known GST rate and the fraction itself is not. A cell that is not a
    /// number gives null; any other number passes through unchanged.
    /// </summary>
    public static decimal? GstRate(string value, out bool fromFraction)
    {
        fromFraction = false;
        // Zero and negative numbers fall through unchanged; only values strictly between 0 and 1
        // are candidates.
        if (!TryNumber(value, out var v)) return null;
        // Example: 0.18 is not a listed rate but 18 is, so it becomes 18. A fraction that is
        // itself a listed rate is kept as typed.
        if (v > 0 && v < 1 && !ValidateNewMastersCommandHandler.GstRates.Contains(v)
            && ValidateNewMastersCommandHandler.GstRates.Contains(v * 100))
        {
            fromFraction = true;
            return v * 100;
        }
        return v;
    }

    /// <summary>
    /// True when a cell holds a number in Excel's scientific notation ("1.2E+15").
    /// </summary>
    public static bool IsExcelScientific(string? value) =>
        Regex.IsMatch(value ?? string.Empty, @"^[+-]?\d+(\.\d+)?E[+-]?\d+$",
            RegexOptions.IgnoreCase);

    /// <summary>
    /// Invariant parse of a number-ish cell, tolerating what a person or a spreadsheet writes
    /// around one — "1,234.56", "₹450", "45%", "Rs.500". Scientific notation is deliberately
    /// NOT accepted here.
    /// </summary>
    public static bool TryNumber(string? value, out decimal number)
    {
        number = 0;
        if (string.IsNullOrWhiteSpace(value)) return false;
        // "Rs." is stripped before "Rs" so "Rs.500" does not leave a stray dot in front of the
        // number.
        var clean = value.Replace("₹", "").Replace("Rs.", "").Replace("Rs", "")
                         .Replace("%", "").Replace(",", "").Trim();
        // NumberStyles.Number allows no exponent, so "1.2E+15" fails here; the leading "Rs"
        // removal does not touch the "E".
        return decimal.TryParse(clean, System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out number);
    }
}
