/*
 * Turns raw statement rows, such as those ParseCsv returns, into BankStatementRow records. Parse
 * scans up to the first 40 rows for a header whose cells RoleOf can classify, keeping the
 * best-scoring column for each role. It then reads every later row through ParseDate and
 * ParseAmount, skipping rows without a readable date. The result carries the lines, a count of
 * skipped non-blank rows and the matched header text keyed by role name, or an error with no
 * lines.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace ElraTro.Desktop.Core.Payments;

/// <summary>
/// One row of a bank statement, reduced to the fields that matter for matching a credit
/// to an invoice. Pure data — no framework types.
/// </summary>
public sealed record BankStatementRow(
    DateOnly Date,
    string? Description,
    string? Reference,
    decimal? Debit,
    decimal? Credit,
    decimal? Balance);

/// <summary>Outcome of <see cref="BankStatementParser.Parse"/>.</summary>
public sealed record ParsedBankStatement(
    IReadOnlyList<BankStatementRow> Lines,
    int IgnoredRows,
    string? Error,
    IReadOnlyDictionary<string, string> Columns);

/// <summary>
/// Maps any bank's statement columns onto one shape, irrespective of layout.
///
/// The headers are matched by alias, which is deterministic.
/// The header row is never hard-coded either — some exports carry account details above it.
/// </summary>
public static class BankStatementParser
{
    /// <summary>
    /// Keys are lowercase month prefixes. "sept" lets a four-letter prefix resolve: "September"
    /// gives "sept", which is 9; "March" gives "marc", which misses, and then "mar", which is 3.
    /// </summary>
    private static readonly Dictionary<string, int> Months = new()
    {
        ["jan"] = 1, ["feb"] = 2, ["mar"] = 3, ["apr"] = 4, ["may"] = 5, ["jun"] = 6,
        ["jul"] = 7, ["aug"] = 8, ["sep"] = 9, ["sept"] = 9, ["oct"] = 10, ["nov"] = 11, ["dec"] = 12
    };

    /// <summary>
    /// Lowercases the text, turns each run of characters other than letters, digits, slash or space
    /// into a space, then collapses and trims. For example, "Txn. Date" becomes "txn date" and
    /// "Withdrawal Amt (INR)" becomes "withdrawal amt inr".
    /// </summary>
    private static string Norm(string? v) =>
        Regex.Replace(Regex.Replace((v ?? string.Empty).ToLowerInvariant(), "[^a-z0-9/ ]+", " "), "\\s+", " ").Trim();

    private enum Role { Date, Description, Reference, Debit, Credit, Amount, Type, Balance }

    /// <summary>
    /// The tests run in order and the first match wins, so "debit balance" is classed as Debit, not
    /// Balance. Parse uses the score to choose between several headers with the same role.
    /// </summary>
    private static (Role Role, int Score)? RoleOf(string header)
    {
        var h = Norm(header);
        if (h.Length == 0) return null;

        if (Regex.IsMatch(h, @"^(txn|tran|transaction|trans|posting|post)? ?date$") || h == "date" || h == "dt")
            return (Role.Date, h == "value date" ? 1 : 3);
        // A value date scores 1, so a transaction or posting date (score 3) in the same header row
        // is preferred.
        if (Regex.IsMatch(h, @"^value (date|dt)$")) return (Role.Date, 1);

        // Headers mentioning UTR score 3 and outrank other reference columns, which score 2.
        if (Regex.IsMatch(h, @"^(chq|cheque|check)?\s*/?\s*(ref|reference)\b") ||
            Regex.IsMatch(h, @"\butr\b") ||
            Regex.IsMatch(h, @"^(ref|reference)( no| number)?$") ||
            Regex.IsMatch(h, "transaction id|txn id|instrument") ||
            h.StartsWith("chq"))
            return (Role.Reference, h.Contains("utr") ? 3 : 2);

        // Narration or description outranks particulars, remarks or details.
        if (Regex.IsMatch(h, @"narration|description|particulars|remarks|details"))
            return (Role.Description, Regex.IsMatch(h, "narration|description") ? 3 : 2);

        // This is checked before Debit and Credit because "dr/cr" would otherwise match the "^dr"
        // debit pattern.
        if (Regex.IsMatch(h, @"^dr ?/ ?cr$|^cr ?/ ?dr$|^type$|^txn type$|^transaction type$"))
            return (Role.Type, 2);

        if (Regex.IsMatch(h, @"withdraw|debit|^dr\b|paid out|money out"))
            return (Role.Debit, 2);

        if (Regex.IsMatch(h, @"deposit|credit|^cr\b|paid in|money in") && !Regex.IsMatch(h, "dr/cr|cr/dr"))
            return (Role.Credit, 2);

        if (Regex.IsMatch(h, @"^amount|^txn amount|^transaction amount"))
            return (Role.Amount, 2);

        if (h.Contains("balance"))
            return (Role.Balance, 2);

        return null;
    }

    private static DateOnly? Make(int y, int m, int d)
    {
        // Returns null rather than letting the DateOnly constructor throw, and limits years to
        // 1900–2200.
        if (m < 1 || m > 12 || d < 1 || y < 1900 || y > 2200 || d > DateTime.DaysInMonth(y, m))
            return null;
        return new DateOnly(y, m, d);
    }

    /// <summary>
    /// Understands the date formats a bank may hand us — including the spreadsheet
    /// serial a CSV exported to Excel sometimes still carries.
    /// </summary>
    public static DateOnly? ParseDate(string? v)
    {
        var s = (v ?? string.Empty).Trim();
        if (s.Length == 0) return null;

        // Treats a plain number with no dash or slash as a spreadsheet serial counted from
        // 1899-12-30. The time fraction is dropped, so 45000.7 gives 2023-03-15. Numbers outside
        // 20000–80000 are rejected instead of being tried as text dates.
        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var serial) && !s.Contains('-') && !s.Contains('/'))
        {
            if (serial < 20000 || serial > 80000) return null;
            var epoch = new DateTime(1899, 12, 30);
            return DateOnly.FromDateTime(epoch.AddDays(Math.Floor(serial)));
        }

        // Year-first dates such as 2024-03-05 or 2024/3/5.
        var m = Regex.Match(s, @"^(\d{4})[-/.](\d{1,2})[-/.](\d{1,2})");
        if (m.Success) return Make(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value));

        // Day-first numeric dates: "05/03/24" gives 5 March 2024, and a two-digit year of 70 or
        // more falls in the 1900s. The lookahead forces a four-digit year to match whole instead
        // of stopping after two digits.
        m = Regex.Match(s, @"^(\d{1,2})[-/. ](\d{1,2})[-/. ](\d{2}|\d{4})(?!\d)");
        if (m.Success)
        {
            var year = int.Parse(m.Groups[3].Value);
            if (m.Groups[3].Value.Length == 2) year += year >= 70 ? 1900 : 2000;
            return Make(year, int.Parse(m.Groups[2].Value), int.Parse(m.Groups[1].Value));
        }

        // Dates with a month name, such as "05-Mar-2024" or "5 March, 24".
        m = Regex.Match(s, @"^(\d{1,2})[-/. ]([A-Za-z]{3,9})[-/. ,]*(\d{2}|\d{4})(?!\d)");
        if (m.Success)
        {
            var mon = m.Groups[2].Value.ToLowerInvariant();
            // Tries the first four letters, then the first three, so both "sept" and "september"
            // resolve.
            if (!Months.TryGetValue(mon.Length >= 4 ? mon[..4] : mon, out var mm) && !Months.TryGetValue(mon[..3], out mm))
                return null;

            var year = int.Parse(m.Groups[3].Value);
            if (m.Groups[3].Value.Length == 2) year += year >= 70 ? 1900 : 2000;
            return Make(year, mm, int.Parse(m.Groups[1].Value));
        }

        return null;
    }

    /// <summary>
    /// Strips the cruft banks put around numbers — rupee signs, thousands separators,
    /// and the appended "Cr"/"Dr" on exports that put direction into the amount itself.
    /// Returns null for a value that is not a number rather than guessing.
    /// </summary>
    public static decimal? ParseAmount(string? v)
    {
        var s = (v ?? string.Empty).Trim();
        if (s.Length == 0 || s == "-" || s == "--") return null;

        var negative = false;

        // An accounting-style bracketed value is negative.
        if (s.StartsWith('(') && s.EndsWith(')')) { negative = true; s = s[1..^1]; }

        // Removes the rupee sign, commas, whitespace, and "rs", "rs." or "inr" in any case.
        s = Regex.Replace(s, @"[₹,\s]|rs\.?|inr", "", RegexOptions.IgnoreCase);

        // A trailing Cr or Dr is removed without changing the sign, so "1,200.00 Dr" gives
        // 1200.00. Direction comes from the column, not from this suffix.
        if (Regex.IsMatch(s, @"(cr|dr)$", RegexOptions.IgnoreCase)) s = s[..^2];
        // A leading minus flips the sign, so "(-5)" becomes +5.
        if (s.StartsWith('-')) { negative = !negative; s = s[1..]; }

        // Only digits with at most one decimal point get past here, so exponents, letters and
        // stray symbols all give null.
        if (!Regex.IsMatch(s, @"^\d*\.?\d+$|^\d+\.$")) return null;

        if (!decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed))
        {
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return null;
            parsed = (decimal)d;
        }

        return negative ? -parsed : parsed;
    }

    public static ParsedBankStatement Parse(IReadOnlyList<string[]> rows)
    {
        // Every failure returns no lines and zero ignored rows; only the message differs.
        ParsedBankStatement Fail(string s) => new(Array.Empty<BankStatementRow>(), 0, s, new Dictionary<string, string>());

        // find the header row rather than assuming it is first
        int headerIndex = -1;
        var columns = new Dictionary<Role, (int Index, int Score, string Name)>();

        // The first row with a Date role plus any of Credit, Debit or Amount becomes the header,
        // which allows account details above it.
        for (int r = 0; r < Math.Min(rows.Count, 40); r++)
        {
            var found = new Dictionary<Role, (int Index, int Score, string Name)>();
            for (int c = 0; c < rows[r].Length; c++)
            {
                var role = RoleOf(rows[r][c] ?? string.Empty);
                if (role is null) continue;
                var (rl, score) = role.Value;
                // Keeps the highest score for each role; on a tie, the leftmost column stays.
                if (!found.TryGetValue(rl, out var existing) || score > existing.Score)
                    found[rl] = (c, score, (rows[r][c] ?? "").Trim());
            }

            if (found.ContainsKey(Role.Date) && (found.ContainsKey(Role.Credit) || found.ContainsKey(Role.Debit) || found.ContainsKey(Role.Amount)))
            {
                headerIndex = r;
                columns = found;
                break;
            }
        }

        if (headerIndex < 0)
            return Fail("Could not find the header row. The statement needs a Date column and a Credit / Deposit column (or Amount with Dr/Cr).");

        // A header with only a Debit column is found but rejected here, because credits must come
        // from a Credit column or from Amount plus Type.
        if (!columns.ContainsKey(Role.Credit) && !(columns.ContainsKey(Role.Amount) && columns.ContainsKey(Role.Type)))
            return Fail("Could not find a Credit / Deposit column. Use a statement that shows credits separately, or has an Amount column with Dr/Cr.");

        // Gives an empty string when the role has no column or the row is too short, so rows with
        // missing cells don't throw.
        string Cell(string[] row, Role role) =>
            columns.TryGetValue(role, out var c) && c.Index < row.Length ? row[c.Index] ?? string.Empty : string.Empty;

        var lines = new List<BankStatementRow>();
        int ignored = 0;

        for (int r = headerIndex + 1; r < rows.Count; r++)
        {
            var row = rows[r];

            var date = ParseDate(Cell(row, Role.Date));
            if (date is null)
            {
                // Rows without a parsable date are skipped. Only rows with some content count as
                // ignored, so blank lines do not add to the count.
                if (row.Any(c => !string.IsNullOrWhiteSpace(c))) ignored++;
                continue;
            }

            var debit = columns.ContainsKey(Role.Debit) ? ParseAmount(Cell(row, Role.Debit)) : null;
            var credit = columns.ContainsKey(Role.Credit) ? ParseAmount(Cell(row, Role.Credit)) : null;

            // single Amount column with a Dr/Cr marker on exports that did not split it
            if (columns.ContainsKey(Role.Amount) && columns.ContainsKey(Role.Type))
            {
                // Only a positive amount is assigned. The Type text is normalised, so "CR" becomes
                // "cr" and matches "^c"; a type matching neither pattern leaves both values as
                // read from any separate columns.
                var amount = ParseAmount(Cell(row, Role.Amount));
                var type = Norm(Cell(row, Role.Type));
                if (amount is > 0)
                {
                    if (Regex.IsMatch(type, @"^c|credit|deposit")) credit = amount;
                    else if (Regex.IsMatch(type, @"^d|debit|withdraw")) debit = amount;
                }
            }

            var description = Cell(row, Role.Description).Trim();
            var reference = Cell(row, Role.Reference).Trim();

            // A zero or negative debit or credit is stored as null, and so is a reference of "0".
            // Balance keeps its sign.
            lines.Add(new BankStatementRow(
                date.Value,
                description.Length > 0 ? description : null,
                reference.Length > 0 && reference != "0" ? reference : null,
                debit is > 0 ? debit : null,
                credit is > 0 ? credit : null,
                columns.ContainsKey(Role.Balance) ? ParseAmount(Cell(row, Role.Balance)) : null));
        }

        // Columns maps role names such as "Date" to the trimmed header text, for display.
        return new ParsedBankStatement(
            lines,
            ignored,
            null,
            columns.ToDictionary(k => k.Key.ToString(), v => v.Value.Name));
    }

    /// <summary>Minimal RFC 4180 reader — quoted fields, embedded commas, embedded newlines.</summary>
    public static List<string[]> ParseCsv(string text)
    {
        // A single-pass state machine. The quoted flag decides whether commas and line breaks end
        // a field or become part of it.
        var result = new List<string[]>();
        var row = new List<string>();
        var field = new StringBuilder();
        bool quoted = false;

        // strip a UTF-8 BOM, which some downloads include
        var s = text.TrimStart('\uFEFF');

        for (int i = 0; i < s.Length; i++)
        {
            var c = s[i];
            if (quoted)
            {
                if (c == '"')
                {
                    // Inside quotes, a doubled quote is a literal quote character, and a single
                    // quote closes the quoted section.
                    if (i + 1 < s.Length && s[i + 1] == '"') { field.Append('"'); i++; }
                    else quoted = false;
                }
                else field.Append(c);
                continue;
            }

            // A quote opens quoting even in the middle of a field; the quote itself is not kept.
            if (c == '"') { quoted = true; continue; }
            if (c == ',') { row.Add(field.ToString()); field.Clear(); continue; }
            if (c == '\n' || c == '\r')
            {
                // CR, LF and CRLF each end one row; for CRLF the LF is consumed so it does not
                // create an empty row.
                if (c == '\r' && i + 1 < s.Length && s[i + 1] == '\n') i++;
                row.Add(field.ToString()); field.Clear();
                result.Add(row.ToArray());
                row.Clear();
                continue;
            }
            field.Append(c);
        }

        // Adds a last row that has no trailing line break. A trailing line break leaves nothing
        // pending, so no empty row is added.
        if (field.Length > 0 || row.Count > 0) { row.Add(field.ToString()); result.Add(row.ToArray()); }
        return result;
    }
}
