/*
 * Turns a decoded JSON report into a TabulatedReport of summary rows and tables for display.
 * Tabulate walks the top-level properties. Scalars and number arrays become summary items, arrays
 * go through BuildTable, one level of nested objects is flattened, and identifier fields are
 * dropped by IsHidden. BuildTable derives columns from the scalar fields of all rows, formats
 * cells with FormatValue and headers with Humanize, and records per-row links through
 * ExtractRowMetadata. Tabulate stores the row filter and label arrays in thread-static fields that
 * BuildTable reads, so Tabulate must run first on the same thread. GroupBy then regroups a
 * finished table's display strings, reading amounts back with ParseAmount.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace ElraTro.Desktop.Core.Reports;

/// <summary>
/// Renders a decoded report as sections: booleans become Yes/No, identifier fields disappear,
/// amount columns are right-justified, and each list in the report becomes its own table.
/// </summary>
public static class ReportTabulator
{
    // Per-render context set at the top of Tabulate: the optional row filter and the
    // string-array properties of the report (the labels of e.g. heat-map buckets).
    [ThreadStatic]
    private static Func<JsonElement, bool> _rowFilter;
    /// <summary>
    /// Both fields are per thread, so renders on different threads do not overwrite each other's
    /// context. The values stay set after Tabulate returns, until the next Tabulate call on that
    /// thread.
    /// </summary>
    [ThreadStatic]
    private static List<List<string>> _labelArrays;

    /// <summary>
    /// True only for a non-empty array whose elements are all numbers. An empty array is not a
    /// number array, so it falls through to BuildTable instead of becoming a summary line.
    /// </summary>
    private static bool IsNumberArray(JsonElement v)
    {
        return v.ValueKind == JsonValueKind.Array && v.GetArrayLength() > 0
               && v.EnumerateArray().All(e => e.ValueKind == JsonValueKind.Number);
    }

    /// <summary>
    /// Same test as IsNumberArray but for strings. Empty arrays are excluded, so they never count
    /// as label arrays.
    /// </summary>
    private static bool IsStringArray(JsonElement v)
    {
        return v.ValueKind == JsonValueKind.Array && v.GetArrayLength() > 0
               && v.EnumerateArray().All(e => e.ValueKind == JsonValueKind.String);
    }

    /// <summary>
    /// The generic tabulation walker, parameterized by table title, with an optional
    /// "only these rows" predicate applied to every array rendered as rows.
    /// </summary>
    public static TabulatedReport Tabulate(JsonElement root,
        string defaultTableTitle = "Details",
        Func<JsonElement, bool> rowFilter = null)
    {
        // This must be set before any BuildTable call below. A null filter keeps every row.
        _rowFilter = rowFilter;
        // String-array properties are shared axis labels for parallel number arrays.
        _labelArrays = root.ValueKind == JsonValueKind.Object
            ? root.EnumerateObject().Where(p => IsStringArray(p.Value))
                .Select(p => p.Value.EnumerateArray().Select(e => e.GetString() ?? "").ToList()).ToList()
            : new List<List<string>>();
        // Label arrays are gathered only from top-level properties, and that happens before any
        // property is rendered. A label array that comes after its number array in the JSON is
        // therefore still found.
        var report = new TabulatedReport();
        // A bare array root yields a single table under the default title and no summary items.
        if (root.ValueKind == JsonValueKind.Array)
        {
            var table = BuildTable(defaultTableTitle, root);
            if (table != null) report.Tables.Add(table);
            return report;
        }

        // A scalar root (string, number, etc.) produces an empty report.
        if (root.ValueKind != JsonValueKind.Object) return report;

        foreach (var prop in root.EnumerateObject())
        {
            if (IsHidden(prop.Name, prop.Value)) continue;

            var value = prop.Value;
            switch (value.ValueKind)
            {
                // Only one level of nesting is flattened. For example, totals: { gst: 5 } becomes
                // the summary item "Totals GST". A child array becomes a table titled "Parent -
                // Child". Objects nested deeper are dropped.
                case JsonValueKind.Object:
                    foreach (var child in value.EnumerateObject())
                    {
                        if (IsHidden(child.Name, child.Value)) continue;
                        if (child.Value.ValueKind == JsonValueKind.Array)
                        {
                            var sub = BuildTable($"{Humanize(prop.Name)} - {Humanize(child.Name)}", child.Value);
                            if (sub != null) report.Tables.Add(sub);
                        }
                        else if (child.Value.ValueKind != JsonValueKind.Object)
                        {
                            report.Summary.Add(new ReportSummaryItem(
                                $"{Humanize(prop.Name)} {Humanize(child.Name)}",
                                FormatValue(child.Name, child.Value)));
                        }
                    }
                    break;

                case JsonValueKind.Array:
                    if (IsStringArray(value))
                        break; // Shared axis labels for the parallel number arrays; not rendered.
                    if (IsNumberArray(value))
                    {
                        // A bare number array (daily counts, hourly traffic) reads as a summary joined across.
                        report.Summary.Add(new ReportSummaryItem(Humanize(prop.Name),
                            string.Join("   ", value.EnumerateArray().Select(e => FormatValue(prop.Name, e)))));
                        break;
                    }

                    // Generic list names such as "lines" and "items" take the caller's default
                    // title rather than a humanized name.
                    var listTable = BuildTable(prop.Name.Equals("lines", StringComparison.OrdinalIgnoreCase)
                        || prop.Name.Equals("items", StringComparison.OrdinalIgnoreCase)
                        ? defaultTableTitle : Humanize(prop.Name), value);
                    if (listTable != null) report.Tables.Add(listTable);
                    break;

                // Strings, numbers, booleans and nulls become one summary item each, in property
                // order.
                default:
                    report.Summary.Add(new ReportSummaryItem(Humanize(prop.Name), FormatValue(prop.Name, value)));
                    break;
            }
        }

        return report;
    }

    /// <summary>Builds a table from an array of objects, or an empty table when there is nothing to show.</summary>
    private static ReportTable BuildTable(string title, JsonElement array)
    {
        // The filter runs only when the first element is an object. Arrays of scalars are never
        // filtered.
        var rows = array.EnumerateArray().ToList();
        if (_rowFilter != null && rows.Count > 0 && rows[0].ValueKind == JsonValueKind.Object)
            rows = rows.Where(_rowFilter).ToList();
        // Even with no rows left, the table is returned titled but with no columns, so callers
        // still add it to the report.
        if (rows.Count == 0) return new ReportTable { Title = title };

        var table = new ReportTable { Title = title };

        var first = rows[0];
        // For a scalar array, the numeric flag comes from the first element only.
        if (first.ValueKind != JsonValueKind.Object)
        {
            // A bare array still shows, as a single value column.
            table.Columns.Add(new ReportColumn("value", "Value", first.ValueKind == JsonValueKind.Number));
            foreach (var r in rows)
                table.Rows.Add(new[] { FormatValue("value", r) });
            return table;
        }

        // Scalar fields that are present on at least one row become columns; nested objects are skipped.
        var order = new List<string>();
        // A column stays numeric only while every value seen for it is a number or null. For
        // example, amount: 10 in one row and amount: "n/a" in another clears the flag.
        var numeric = new Dictionary<string, bool>();
        var multi = new Dictionary<string, List<string>>(); // Multi-number array properties become one column per element.
        foreach (var r in rows)
        {
            foreach (var p in r.EnumerateObject())
            {
                // Once a name is a multi column, later rows skip it. The element count is fixed by
                // the first row that carried the array.
                if (IsHidden(p.Name, p.Value) || p.Value.ValueKind == JsonValueKind.Object || multi.ContainsKey(p.Name))
                    continue;

                // A name already used as a scalar column is not turned into a multi column. A
                // number array under that name is then skipped, because the check further down
                // only accepts non-arrays.
                if (IsNumberArray(p.Value) && !order.Contains(p.Name))
                {
                    // Parallel number array: one column per element, headed by the matching label array
                    // when one exists (e.g. buckets beside bucketCounts), else "Name 1, Name 2, ...".
                    var n = p.Value.GetArrayLength();
                    // The first label array with the same length wins. For example, five buckets
                    // labels beside a five-element bucketCounts give the bucket names as headers;
                    // with no match, the headers read "Bucket Counts 1" and so on.
                    multi[p.Name] = _labelArrays?.FirstOrDefault(l => l.Count == n)
                                    ?? Enumerable.Range(1, n).Select(i => $"{Humanize(p.Name)} {i}").ToList();
                    order.Add(p.Name);
                    numeric[p.Name] = true;
                    continue;
                }

                if (p.Value.ValueKind != JsonValueKind.Array)
                {
                    if (!order.Contains(p.Name)) order.Add(p.Name);
                    // A new name starts as numeric (the default true), and any non-number value
                    // clears it permanently.
                    numeric[p.Name] = numeric.GetValueOrDefault(p.Name, true)
                                      && (p.Value.ValueKind == JsonValueKind.Number || p.Value.ValueKind == JsonValueKind.Null);
                }
            }
        }

        // Columns follow the order in which names were first met across the rows. Multi columns
        // get keys like "bucketCounts[0]".
        foreach (var name in order)
        {
            if (multi.TryGetValue(name, out var labels))
                for (var i = 0; i < labels.Count; i++)
                    table.Columns.Add(new ReportColumn($"{name}[{i}]", labels[i], true));
            else
                table.Columns.Add(new ReportColumn(name, Humanize(name), numeric[name]));
        }

        foreach (var r in rows)
        {
            var cells = new List<string>();
            foreach (var name in order)
            {
                if (multi.TryGetValue(name, out var labels))
                {
                    // A row whose array is shorter than the header count gets null cells for the
                    // missing positions. Extra elements beyond the header count are not shown.
                    var elements = r.TryGetProperty(name, out var a) && a.ValueKind == JsonValueKind.Array
                        ? a.EnumerateArray().ToList()
                        : new List<JsonElement>();
                    for (var i = 0; i < labels.Count; i++)
                        cells.Add(i < elements.Count ? FormatValue(name, elements[i]) : null);
                    continue;
                }
                // A property missing from this row gives a null cell rather than an empty string.
                cells.Add(r.TryGetProperty(name, out var cell) ? FormatValue(name, cell) : null);
            }
            table.Rows.Add(cells.ToArray());
            // RowMetadata is filled alongside Rows, so index i of each list describes the same
            // row.
            var meta = new ReportRowMetadata();
            ExtractRowMetadata(r, meta);
            table.RowMetadata.Add(meta);
        }

        return table;
    }

    /// <summary>
    /// This reads the raw row, including fields IsHidden removed from the columns, so identifiers
    /// hidden from view still reach the metadata.
    /// </summary>
    private static void ExtractRowMetadata(JsonElement it, ReportRowMetadata meta)
    {
        if (it.ValueKind != JsonValueKind.Object) return;

        foreach (var prop in it.EnumerateObject())
        {
            var name = prop.Name;
            var value = prop.Value;

            // The first matching field fills each slot, and later matches are ignored. Because &&
            // binds tighter than ||, the voucherNumber/voucherDate requirement applies only to a
            // plain "id" field. The value must also parse as a GUID.
            if (!meta.VoucherId.HasValue
                && (name.Equals("voucherId", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("sourceVoucherId", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("id", StringComparison.OrdinalIgnoreCase)
                    && (it.TryGetProperty("voucherNumber", out _) || it.TryGetProperty("voucherDate", out _)))
                && value.ValueKind == JsonValueKind.String && Guid.TryParse(value.GetString(), out var vg))
            {
                meta.VoucherId = vg;
            }

            // Any of these names, holding a GUID string, gives the row's ledger link.
            if (!meta.LedgerId.HasValue
                && (name.Equals("ledgerId", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("partyLedgerId", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("supplierLedgerId", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("customerLedgerId", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("accountId", StringComparison.OrdinalIgnoreCase))
                && value.ValueKind == JsonValueKind.String && Guid.TryParse(value.GetString(), out var lg))
            {
                meta.LedgerId = lg;
            }

            if (!meta.StockItemId.HasValue
                && (name.Equals("stockItemId", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("itemId", StringComparison.OrdinalIgnoreCase))
                && value.ValueKind == JsonValueKind.String && Guid.TryParse(value.GetString(), out var sg))
            {
                meta.StockItemId = sg;
            }

            // Names are taken as plain strings with no parsing. An empty string still fills the
            // slot.
            if (meta.VoucherNumber == null
                && (name.Equals("voucherNumber", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("voucherNo", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("billReference", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("billRef", StringComparison.OrdinalIgnoreCase))
                && value.ValueKind == JsonValueKind.String)
            {
                meta.VoucherNumber = value.GetString();
            }

            if (meta.LedgerName == null
                && (name.Equals("ledgerName", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("partyName", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("supplierName", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("customerName", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("accountName", StringComparison.OrdinalIgnoreCase))
                && value.ValueKind == JsonValueKind.String)
            {
                meta.LedgerName = value.GetString();
            }

            if (meta.StockItemName == null
                && (name.Equals("stockItemName", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("itemName", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("productName", StringComparison.OrdinalIgnoreCase))
                && value.ValueKind == JsonValueKind.String)
            {
                meta.StockItemName = value.GetString();
            }
        }
    }

    /// <summary>
    /// A new table keyed on one column's values, with every other numeric column summed
    /// (except count-like columns, which sum meaninglessly and are replaced by "Entries").
    /// </summary>
    public static ReportTable GroupBy(ReportTable source, string columnKey, string title = null)
    {
        // With an unknown key, the original table comes back unchanged, not a copy.
        var idx = source.Columns.FindIndex(c => c.Key == columnKey);
        if (idx < 0) return source;
        // Columns that are summed: numeric, not the key column, and not count-like.
        var sumCols = source.Columns
            .Select((c, i) => (c, i))
            .Where(x => x.c.IsNumeric && x.c.Key != columnKey && !IsCountLike(x.c.Key))
            .Select(x => x.i)
            .ToList();
        // Without a title, this gives for example "Sales by Party Name".
        var grouped = new ReportTable { Title = title ?? source.Title + " by " + source.Columns[idx].Header };
        grouped.Columns.Add(source.Columns[idx]);
        grouped.Columns.Add(new ReportColumn("count", "Entries", true));
        foreach (var i in sumCols) grouped.Columns.Add(source.Columns[i]);
        // Groups by the displayed cell text. Null or empty keys collect under "(blank)", and
        // groups are sorted by key.
        foreach (var group in source.Rows.GroupBy(r => string.IsNullOrEmpty(r[idx]) ? "(blank)" : r[idx])
                                          .OrderBy(g => g.Key))
        {
            // For example, three rows for one party with amounts "1,000.00", "500.00" and "" give
            // the row: key, 3, 1,500.00. The blank amount parses as 0.
            var row = new List<string> { group.Key, group.Count().ToString("N0", India) };
            foreach (var i in sumCols)
                row.Add(group.Sum(r => ParseAmount(r[i])).ToString("N2", India));
            grouped.Rows.Add(row.ToArray());
            // A grouped row links to a ledger or stock item by name when the key column names one.
            var headerLower = source.Columns[idx].Header;
            var isLedgerGroup = headerLower.Contains("Ledger", StringComparison.OrdinalIgnoreCase)
                || headerLower.Contains("Party", StringComparison.OrdinalIgnoreCase)
                || headerLower.Contains("Customer", StringComparison.OrdinalIgnoreCase)
                || headerLower.Contains("Supplier", StringComparison.OrdinalIgnoreCase);
            var isStockGroup = headerLower.Contains("Item", StringComparison.OrdinalIgnoreCase)
                || headerLower.Contains("Product", StringComparison.OrdinalIgnoreCase);
            grouped.RowMetadata.Add(new ReportRowMetadata
            {
                LedgerName = isLedgerGroup ? group.Key : null,
                StockItemName = isStockGroup ? group.Key : null
            });
        }
        return grouped;
    }

    /// <summary>
    /// Matched by substring of the key in lower case. For example, "overdueDays" and "gpPercent"
    /// are excluded from sums.
    /// </summary>
    private static bool IsCountLike(string key)
    {
        // Days, ranks and percentages are not amounts -- summing them is meaningless.
        var k = key.ToLowerInvariant();
        return k.Contains("days") || k.Contains("rank") || k.Contains("percent");
    }

    /// <summary>
    /// This reads back display strings produced by FormatValue. Commas are stripped first, so
    /// "12,34,567.50" parses as 1234567.50. Null, blank and unparsable text all count as 0.
    /// </summary>
    public static decimal ParseAmount(string text)
    {
        return decimal.TryParse((text ?? "").Replace(",", "").Trim(),
            NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : 0m;
    }

    /// <summary>
    /// This culture gives the lakh digit grouping used in every formatted number, for example
    /// 1234567.5 as "12,34,567.50".
    /// </summary>
    private static readonly CultureInfo India = CultureInfo.GetCultureInfo("en-IN");

    // Property-name words that are acronyms and must stay upper-cased in headings.
    private static readonly Dictionary<string, string> Acronyms = new(StringComparer.OrdinalIgnoreCase)
    {
        ["gp"] = "GP", ["gst"] = "GST", ["gstin"] = "GSTIN", ["hsn"] = "HSN", ["cogs"] = "COGS",
        ["ytd"] = "YTD", ["qty"] = "Qty", ["pct"] = "%", ["mtd"] = "MTD", ["igst"] = "IGST",
        ["cgst"] = "CGST", ["sgst"] = "SGST", ["upi"] = "UPI", ["pl"] = "P&L", ["tds"] = "TDS",
        ["tcs"] = "TCS", ["itc"] = "ITC"
    };

    /// <summary>Identifier fields carry no information a terminal reader wants.</summary>
    private static bool IsHidden(string name, JsonElement value)
    {
        // The "id" match ignores case, but the "Id"/"Ids" suffix matches are case-sensitive.
        // "ledgerId" is hidden while "paid" is not.
        if (name.Equals("id", StringComparison.OrdinalIgnoreCase)) return true;
        if (name.EndsWith("Id", StringComparison.Ordinal) && name.Length > 2) return true;
        if (name.EndsWith("Ids", StringComparison.Ordinal)) return true;
        // Any string that parses as a GUID is hidden whatever its field name.
        if (value.ValueKind == JsonValueKind.String && Guid.TryParse(value.GetString(), out _)) return true;
        return false;
    }

    public static string FormatValue(string name, JsonElement v)
    {
        switch (v.ValueKind)
        {
            case JsonValueKind.Undefined:
            case JsonValueKind.Null:
                return string.Empty;
            case JsonValueKind.True:
                return "Yes";
            case JsonValueKind.False:
                return "No";
            case JsonValueKind.Number:
                // Whole numbers in count-like fields print without decimals. Everything else,
                // including whole amounts, prints with two decimals.
                var number = v.GetDecimal();
                var key = name.ToLowerInvariant();
                if (number == decimal.Truncate(number)
                    && (key.Contains("count") || key.Contains("days") || key.Contains("rank")
                        || key.Contains("number") || key.Contains("months") || key.Contains("year")
                        || key.Contains("bills") || key.Contains("vouchers") || key.Contains("take")
                        || key.Contains("limit")))
                {
                    return number.ToString("N0", India);
                }

                return number.ToString("N2", India);
            case JsonValueKind.String:
                var text = v.GetString() ?? string.Empty;
                // Strings of at least ten characters are dates only if their first ten characters
                // match yyyy-MM-dd exactly. Other strings pass through unchanged.
                if (text.Length >= 10
                    && DateTime.TryParseExact(text.Length > 10 ? text[..10] : text, "yyyy-MM-dd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                {
                    // Midnight means a date-only value; keep it that way.
                    if (text.Length > 10 && text.Contains('T') && !text[11..].StartsWith("00:00:00"))
                        return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var stamp)
                            ? stamp.ToString("dd-MMM-yyyy HH:mm", CultureInfo.InvariantCulture)
                            : text;
                    return date.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture);
                }

                return text;
            // A nested array shows only its element count, for example "3 entries".
            case JsonValueKind.Array:
                return $"{v.GetArrayLength()} entries";
            // Objects fall back to their raw JSON text.
            default:
                return v.GetRawText();
        }
    }

    public static string Humanize(string name)
    {
        // Null or empty names are returned unchanged.
        if (string.IsNullOrEmpty(name)) return name;
        var words = new List<string>();
        var current = new StringBuilder();
        for (var i = 0; i < name.Length; i++)
        {
            var ch = name[i];
            // A split happens before an uppercase letter that follows a lowercase one, or before
            // the last capital of an acronym run. Thus "totalGSTAmount" splits into total, GST,
            // Amount.
            if (i > 0 && char.IsUpper(ch) && (char.IsLower(name[i - 1])
                                              || (i + 1 < name.Length && char.IsLower(name[i + 1]) && char.IsUpper(name[i - 1]))))
            {
                words.Add(current.ToString());
                current.Clear();
            }
            else if (i > 0 && char.IsDigit(ch) != char.IsDigit(name[i - 1]))
            {
                words.Add(current.ToString());
                current.Clear();
            }

            current.Append(ch);
        }
        words.Add(current.ToString());
        // Acronym words map through the table, case-insensitively. Other words get only their
        // first character upper-cased. "gstPct" becomes "GST %".
        return string.Join(" ", words.Where(w => w.Length > 0)
            .Select(w => Acronyms.TryGetValue(w, out var acronym) ? acronym
                : char.ToUpperInvariant(w[0]) + w[1..]));
    }
}
