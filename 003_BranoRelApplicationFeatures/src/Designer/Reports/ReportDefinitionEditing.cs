using System.Globalization;
using System.Net;
using System.Text;

namespace BranoRel.Application.Features.Designer.Reports;

/// <summary>
/// Stateless editing verbs for a report definition, plus its validity check
/// and the CSV and print renderings of a result.
/// </summary>
public static class ReportDefinitionEditing
{
    public const int MaxGroups  = 3;
    public const int MaxColumns = 60;

    static bool IsNumeric(string t) => t is "number" or "money" or "qty" or "percent";

    public static ReportColumn ColumnFor(ReportFieldDto f) => new()
    {
        Id = NewId(), Field = f.Key, Label = f.Label, Type = f.Type,
        Total = IsNumeric(f.Type) && f.Type != "percent" ? "sum" : "none",
    };

    // Every column needs its own id, because formulas, groupings, sorts and
    // filters refer to columns by id.
    public static string NewId() => "c" + Guid.NewGuid().ToString("N")[..7];

    public static bool AddColumn(ReportDefinition def, ReportColumn c)
    {
        // At MaxColumns the column is refused and false is returned rather than growing the list.
        if (def.Columns.Count >= MaxColumns) return false;
        def.Columns.Add(c);
        return true;
    }

    /// <summary>
    /// Removing a column also removes every filter, grouping and sort that pointed at it.
    /// </summary>
    public static void RemoveColumn(ReportDefinition def, string id)
    {
        def.Columns.RemoveAll(c => c.Id == id);
        def.GroupBy.RemoveAll(g => g == id);
        def.Sort   .RemoveAll(s => s.Key == id);
        def.Filters.RemoveAll(f => f.Field == id);
        // Summary-only needs at least one grouping, so it is switched off once the last grouping
        // is gone.
        if (def.GroupBy.Count == 0) def.SummaryOnly = false;
    }

    /// <summary>
    /// Returns whether the move happened.
    /// </summary>
    public static bool MoveColumn(ReportDefinition def, string id, int delta)
    {
        var i = def.Columns.FindIndex(c => c.Id == id);
        var j = i + delta;
        // A missing id gives i = -1 and is rejected; a delta that would step past either end also
        // returns false and leaves the order unchanged.
        if (i < 0 || j < 0 || j >= def.Columns.Count) return false;
        (def.Columns[i], def.Columns[j]) = (def.Columns[j], def.Columns[i]);
        return true;
    }

    /// <summary>
    /// Switching source drops any column still pointing at a field the new source
    /// does not have, and every filter / grouping / sort aimed at something that is
    /// gone. Formula columns keep their id.
    /// </summary>
    public static void ChangeSource(ReportDefinition def, ReportSourceDto source)
    {
        var keys = source.Fields.Select(f => f.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        def.Source = source.Key;
        // Formula columns have no field and are kept; only field columns whose key the new source
        // lacks are removed.
        def.Columns.RemoveAll(c => !string.IsNullOrEmpty(c.Field) && !keys.Contains(c.Field));

        // References may name either a source field or a surviving column id, so both are accepted
        // before filters, groupings and sorts are pruned.
        var known = keys.Concat(def.Columns.Select(c => c.Id)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        def.Filters.RemoveAll(f => !known.Contains(f.Field));
        def.GroupBy.RemoveAll(g => !known.Contains(g));
        def.Sort   .RemoveAll(s => !known.Contains(s.Key));
        if (def.GroupBy.Count == 0) def.SummaryOnly = false;
    }

    /// <summary>
    /// Called with the whole chosen list, in order, so the top level comes first.
    /// </summary>
    public static void SetGroups(ReportDefinition def, IEnumerable<string> groups)
    {
        // Blank entries and case-insensitive duplicates are dropped before the cap, so the first
        // three distinct choices survive in the order given.
        var g = groups.Where(g => !string.IsNullOrWhiteSpace(g))
                      .Distinct(StringComparer.OrdinalIgnoreCase)
                      .Take(MaxGroups)
                      .ToList();
        def.GroupBy = g;
        if (g.Count == 0) def.SummaryOnly = false;
    }

    /// <summary>
    /// How many values a filter operator needs.
    /// </summary>
    public static int ValuesOf(string op) => op switch
    {
        "blank" or "notBlank" => 0,
        "between"             => 2,
        _                     => 1,
    };

    /// <summary>
    /// What is wrong with a definition before it is run, returned whole in one pass.
    /// </summary>
    public static List<string> Problems(ReportDefinition def)
    {
        var p = new List<string>();
        // Hidden columns do not count, so a definition whose columns are all hidden is reported.
        if (!def.Columns.Any(c => !c.Hidden)) p.Add("Add at least one column to show.");
        for (var i = 0; i < def.Columns.Count; i++)
        {
            var c = def.Columns[i];
            if (string.IsNullOrEmpty(c.Field) && string.IsNullOrWhiteSpace(c.Formula))
                p.Add($"Column {i + 1} needs a field or a formula.");
            if (string.IsNullOrWhiteSpace(c.Label)) p.Add($"Column {i + 1} needs a heading.");
            if (c.Total == "formula" && string.IsNullOrWhiteSpace(c.Formula))
                p.Add("\"" + (string.IsNullOrWhiteSpace(c.Label) ? (i + 1).ToString() : c.Label) + "\": \"Formula on totals\" needs a formula column.");
        }
        // Headings are how a formula tells its inputs apart.
        var dup = def.Columns.Select(c => c.Label.Trim().ToLowerInvariant())
                                   .Where(l => l.Length > 0)
                                   .GroupBy(l => l)
                                   .FirstOrDefault(g => g.Count() > 1);
        // Only the first duplicated heading is reported; headings compare trimmed and
        // case-insensitively.
        if (dup is not null)
            p.Add($"Two columns are headed \"{dup.Key}\" - formulas could not tell them apart.");

        for (var i = 0; i < def.Filters.Count; i++)
        {
            var f = def.Filters[i];
            var v = ValuesOf(f.Op);
            // A filter missing its field reports only that, not its missing values as well.
            if (string.IsNullOrEmpty(f.Field)) p.Add($"Filter {i + 1} needs a field.");
            else if (v >= 1 && string.IsNullOrWhiteSpace(f.Value))  p.Add($"Filter {i + 1} needs a value.");
            else if (v == 2 && string.IsNullOrWhiteSpace(f.Value2)) p.Add($"Filter {i + 1} needs both values.");
        }
        if (def.Top < 0) p.Add("\"Top\" cannot be negative.");
        return p;
    }

    /// <summary>
    /// UTF-8 with a byte-order mark, because that is what Excel needs to read an
    /// accented character as one rather than two. Every cell goes through the
    /// formula-injection guard, since Excel does not leave a leading = alone.
    /// </summary>
    public static string ToCsv(ReportResultDto r)
    {
        static string Cell(string t)
        {
            // A cell starting with one of these characters gets a leading apostrophe so Excel
            // reads it as text, but a plain signed number such as "-12.50" or "+3" parses as a
            // decimal and stays unchanged, so negative amounts still import as numbers.
            var safe = t.Length > 0 && "=+-@\t\r".Contains(t[0])
                && !decimal.TryParse(t, NumberStyles.Number, CultureInfo.InvariantCulture, out _)
                ? "'" + t
                : t;
            // Quoting is applied after the apostrophe guard, so a guarded cell that also holds a
            // comma becomes "'=a,b" with the apostrophe inside the quotes.
            return safe.IndexOfAny(['"', ',', '\r', '\n']) < 0
                ? safe
                : "\"" + safe.Replace("\"", "\"\"") + "\"";
        }

        var sb = new StringBuilder("\uFEFF");
        // The header starts with an empty cell because each data row begins with a label cell
        // (group label, "Grand total" or empty) before the report columns.
        sb.Append(string.Join(",", new[] { "" }.Concat(r.Columns.Select(c => c.Label)).Select(Cell)));
        foreach (var row in r.Rows)
        {
            sb.Append("\r\n");
            var first = row.Kind switch
            {
                "total" => "Grand total",
                "group" => new string(' ', row.Level * 2) + row.GroupLabel + (row.Count is { } c ? $" ({c})" : string.Empty),
                _       => string.Empty,
            };
            var cells = new List<string> { first };
            for (var i = 0; i < row.Display.Count; i++)
            {
                // Values can be shorter than Display; missing entries become null and export as an
                // empty cell, while a JSON value of another kind falls back to the display text.
                var v = i < row.Values.Count ? row.Values[i] : null;
                cells.Add(v is null ? string.Empty
                    : v is decimal d ? d.ToString(CultureInfo.InvariantCulture)
                    : v is double f ? f.ToString(CultureInfo.InvariantCulture)
                    : v is int n ? n.ToString(CultureInfo.InvariantCulture)
                    : v is long l ? l.ToString(CultureInfo.InvariantCulture)
                    : v is bool b ? (b ? "Yes" : "No")
                    : v is System.Text.Json.JsonElement j ? j.ValueKind switch
                    {
                        System.Text.Json.JsonValueKind.Number => j.GetRawText(),
                        System.Text.Json.JsonValueKind.True => "Yes",
                        System.Text.Json.JsonValueKind.False => "No",
                        System.Text.Json.JsonValueKind.Null => string.Empty,
                        _ => row.Display[i],
                    }
                    : row.Display[i]);
            }
            sb.Append(string.Join(",", cells.Select(Cell)));
        }
        return sb.ToString();
    }

    /// <summary>
    /// One printable page shaped by the report itself, carrying the company name
    /// and the period.
    /// </summary>
    public static string ToPrintHtml(ReportResultDto r, string companyName, string reportName)
    {
        // More than seven columns switches the page to A4 landscape.
        var wide   = r.Columns.Count > 7;
        // The period shows only when both dates are set; a single open end prints no period at
        // all.
        var period = r.FromDate is { } f && r.ToDate is { } t ? $"{f:yyyy-MM-dd} to {t:yyyy-MM-dd}" : string.Empty;

        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>").Append(Encode(reportName)).Append("</title><style>")
          .Append("@page{size:A4 ").Append(wide ? "landscape" : "portrait").Append(";margin:10mm}")
          .Append("body{font-family:Arial,sans-serif;font-size:9pt;color:#000}h1{font-size:13pt;margin:0}h2{font-size:10pt;margin:2px 0 8px;font-weight:normal}")
          .Append("table{border-collapse:collapse;width:100%}th,td{border-bottom:1px solid #ccc;padding:3px 5px;vertical-align:top}")
          .Append("th{background:#eee;border-bottom:1.5px solid #000}thead{display:table-header-group}tr{page-break-inside:avoid}")
          .Append(".group td{font-weight:bold;background:#f6f6f6}.group td.lbl{border-bottom:none;padding-bottom:0}")
          .Append(".total td{font-weight:bold;border-top:1.5px solid #000;border-bottom:1.5px double #000}.total td.lbl{border-bottom:none}")
          .Append(".l1 td.lbl{padding-left:14px}.l2 td.lbl{padding-left:24px}</style></head><body>")
          .Append("<h1>").Append(Encode(companyName)).Append("</h1><h2>").Append(Encode(reportName)).Append(period.Length > 0 ? " &middot; " + Encode(period) : string.Empty).Append("</h2>")
          .Append("<table><thead><tr>");
        foreach (var col in r.Columns)
            sb.Append("<th style=\"text-align:").Append(col.Align == "right" ? "right" : "left").Append("\">").Append(Encode(col.Label)).Append("</th>");
        sb.Append("</tr></thead><tbody>");
        foreach (var row in r.Rows)
        {
            // The level becomes part of the class name, so level 1 gives "group l1" and level 2
            // gives "group l2", matching the indent rules in the style sheet.
            var cls = row.Kind == "total" ? "total" : row.Kind == "group" ? "group l" + row.Level : string.Empty;
            // A heading row spans the width rather than pretending the first column
            // is its label.
            if (row.Kind != "row")
            {
                var label = row.Kind == "total" ? "Grand total" : row.GroupLabel + (row.Count is { } c ? $" ({c})" : string.Empty);
                sb.Append("<tr class=\"").Append(cls).Append("\"><td class=\"lbl\" colspan=\"").Append(r.Columns.Count).Append("\">").Append(Encode(label)).Append("</td></tr>");
            }
            // For a group or total, this second row carries the summed figures under the spanning
            // label row written above, marked with the extra "sub" class.
            sb.Append("<tr class=\"").Append(cls).Append(row.Kind == "row" ? string.Empty : " sub").Append("\">");
            for (var i = 0; i < row.Display.Count; i++)
                sb.Append("<td style=\"text-align:").Append(i < r.Columns.Count && r.Columns[i].Align == "right" ? "right" : "left").Append("\">")
                  .Append(Encode(row.Display[i])).Append("</td>");
            sb.Append("</tr>");
        }
        return sb.Append("</tbody></table></body></html>").ToString();
    }

    // Every text written into the page is HTML-encoded.
    internal static string Encode(string? s) => WebUtility.HtmlEncode(s ?? string.Empty);
}
