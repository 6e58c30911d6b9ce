using System.Globalization;
using BranoRel.Application.Features.Designer.Expressions;


namespace BranoRel.Application.Features.Designer.Reports;

/// <summary>
/// Group, subtotal and grand total for designed reports.
///
/// A report is columns, a row filter, sort and group levels. Grouping sorts the rows, cuts them where the key
/// changes and totals each group - to any depth, so "by state, then city" is the same report as two group levels.
/// Options trim the detail (summary only), cap the lines (top N) and append a grand total.
///
/// Columns run left to right and a formula may use what an earlier column computed. Rows of the same group keep the
/// order the report sorts them in.
///
/// Pure functions - no database, no shared state. Errors a report author can correct are ReportDesignException.
/// </summary>
public static class ReportEngine
{
    // Columns a report may show, and the most lines it prints.
    public const int MaxColumns = 40;
    public const int MaxOutputRows = 20000;

    // Columns can be summed; expressions are per-column and may use earlier columns.
    public static readonly string[] Totals = { "none", "sum", "avg", "count", "min", "max", "formula" };

    public static readonly string[] Ops =
        { "eq", "ne", "gt", "ge", "lt", "le", "contains", "notContains", "startsWith", "endsWith", "in", "between", "blank", "notBlank" };

    /// <summary>Lines a report author can fix before a single row is read.</summary>
    public static List<string> Validate(ReportDefinition def)
    {
        var errors = new List<string>();

        if (!ReportSources.All.Contains(def.Source))
        {
            errors.Add($"Unknown report source \"{def.Source}\".");
            // Without a known source there is no field list to check anything else against, so
            // validation stops here.
            return errors;
        }

        var fieldKeys = ReportSourceData.FieldsOf(def.Source).Select(f => f.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (def.Columns.Count == 0) errors.Add("Add at least one column.");
        if (def.Columns.Count > MaxColumns) errors.Add($"At most {MaxColumns} columns.");

        var known = new HashSet<string>(fieldKeys, StringComparer.OrdinalIgnoreCase);
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in def.Columns)
        {
            var label = string.IsNullOrWhiteSpace(c.Label) ? c.Field ?? c.Id : c.Label;
            // Ids are compared ignoring case, so "Sales" and "sales" count as repeated.
            if (string.IsNullOrWhiteSpace(c.Id) || !ids.Add(c.Id)) errors.Add($"Column \"{label}\": its id is missing or repeated.");
            if (!Totals.Contains(c.Total ?? "none")) errors.Add($"Column \"{label}\": unknown total \"{c.Total}\".");

            if (!string.IsNullOrWhiteSpace(c.Formula))
            {
                if (!DesignerExpression.TryParse(c.Formula, out var expr, out var error)) errors.Add($"Column \"{label}\": {error}");
                else
                {
                    // A column may use any source field or any column above it - a forward reference would be blank.
                    var bad = expr!.Fields.Where(f => !known.Contains(f)).ToList();
                    if (bad.Count > 0) errors.Add($"Column \"{label}\": unknown field or earlier column {string.Join(", ", bad.Select(u => $"[{u}]"))}.");
                }
            }
            else if (string.IsNullOrWhiteSpace(c.Field)) errors.Add($"Column \"{label}\": choose a field or write a formula.");
            else if (!fieldKeys.Contains(c.Field)) errors.Add($"Column \"{label}\": \"{c.Field}\" is not a field of this source.");

            // A formula total re-evaluates the column's formula over the totals, so it needs a
            // formula to run.
            if (c.Total == "formula" && string.IsNullOrWhiteSpace(c.Formula)) errors.Add($"Column \"{label}\": a formula total needs a formula column.");

            // Its label and its id are both usable from later formulas.
            if (!string.IsNullOrWhiteSpace(c.Label)) known.Add(c.Label.Trim());
            known.Add(c.Id);
        }

        foreach (var f in def.Filters)
        {
            if (!known.Contains(f.Field)) errors.Add($"Filter on \"{f.Field}\": not a field or column of this report.");
            if (!Ops.Contains(f.Op)) errors.Add($"Filter on \"{f.Field}\": unknown condition \"{f.Op}\".");
        }

        if (!string.IsNullOrWhiteSpace(def.FilterFormula) && !DesignerExpression.TryParse(def.FilterFormula, out _, out var ferr))
            errors.Add("Row condition: " + ferr);

        if (def.GroupBy.Count > 3) errors.Add("Group by at most three fields.");
        foreach (var g in def.GroupBy)
            if (!known.Contains(g)) errors.Add($"Group by \"{g}\": not a field or column of this report.");
        foreach (var s in def.Sort)
            if (!known.Contains(s.Key)) errors.Add($"Sort by \"{s.Key}\": not a field or column of this report.");

        if (def.Top < 0) errors.Add("Top N cannot be negative.");
        // Summary only prints group lines, so without a group level nothing would be shown.
        if (def.SummaryOnly && def.GroupBy.Count == 0) errors.Add("A summary needs at least one Group by.");

        return errors;
    }

    /// <summary>
    /// Builds and totals the report.
    /// <paramref name="source"/> is one dictionary per source row, keyed by source field - the query's column names.
    /// </summary>
    public static ReportResultDto Run(
        string name,
        ReportDefinition def,
        IReadOnlyList<Dictionary<string, object?>> source,
        DateOnly? from,
        DateOnly? to)
    {
        var issues = Validate(def);
        if (issues.Count > 0) throw new ReportDesignException(string.Join(" ", issues));

        var notes = new List<string>();
        var fieldTypes = ReportSourceData.FieldsOf(def.Source).ToDictionary(f => f.Key, f => f, StringComparer.OrdinalIgnoreCase);

        // ---- Columns.  Resolve each column once: which field it reads, how it is typed, its formula (if any). ----
        var cols = def.Columns.Select(c =>
        {
            var expr = string.IsNullOrWhiteSpace(c.Formula) ? null : DesignerExpression.Parse(c.Formula!);
            var type = c.Type
                ?? (c.Field != null && fieldTypes.TryGetValue(c.Field, out var ft) ? ft.Type : expr != null ? "number" : "text");
            var format = c.Format
                ?? (c.Field != null && fieldTypes.TryGetValue(c.Field, out var ff) ? ff.DefaultFormat : ReportSourceData.DefaultFormat(type));
            return new Col(c, type, format, expr, c.Id);
        }).ToList();

        // ---- One scope row per source row: every column's value under its own id and under its label. ----
        var scoped = new List<Dictionary<string, object?>>(source.Count);
        foreach (var src in source)
        {
            var row = new Dictionary<string, object?>(src, StringComparer.OrdinalIgnoreCase);
            var scope = new DesignerScope(row);
            foreach (var c in cols)
            {
                // A formula sees only the columns already written into the row, so a column to its
                // right still reads as its source field or as missing.
                var val = c.Expr != null ? c.Expr.Evaluate(scope) : (row.TryGetValue(c.Def.Field!, out var got) ? got : null);
                // The "#" copy is what data rows and totals read; the plain id and the label can
                // be overwritten by a later column with the same label.
                row["#" + c.Key] = val;
                row[c.Key] = val;
                // A plain field column never overwrites a source field whose name equals its
                // label, so formulas still see the raw field; a formula column always wins.
                if (!string.IsNullOrWhiteSpace(c.Def.Label)) { if (c.Expr != null || !row.ContainsKey(c.Def.Label.Trim())) row[c.Def.Label.Trim()] = val; }
            }
            scoped.Add(row);
        }

        // ---- Row filter (picked conditions, AND-ed) + formula condition. ----
        var filterExpr = string.IsNullOrWhiteSpace(def.FilterFormula) ? null : DesignerExpression.Parse(def.FilterFormula!);
        // Filters see the computed row, so they can test formula columns as well as source fields.
        bool Keep(Dictionary<string, object?> r) => def.Filters.All(f => Passes(r, f)) && (filterExpr == null || DesignerExpression.ToBool(filterExpr.Evaluate(new DesignerScope(r))));

        var rows = scoped.Where(Keep).ToList();
        var filteredCount = rows.Count;

        // ---- Ordering.  Group keys lead (to make a level), then the sorts. ----
        IOrderedEnumerable<Dictionary<string, object?>>? ordered = null;
        foreach (var g in def.GroupBy)
            ordered = ordered == null ? rows.OrderBy(r => Get(r, g), Comparer) : ordered.ThenBy(r => Get(r, g), Comparer);
        foreach (var s in def.Sort)
        {
            Func<Dictionary<string, object?>, object?> key = r => Get(r, s.Key);
            ordered = ordered == null
                ? (s.Desc ? rows.OrderByDescending(key, Comparer) : rows.OrderBy(key, Comparer))
                : (s.Desc ? ordered.ThenByDescending(key, Comparer) : ordered.ThenBy(key, Comparer));
        }
        // LINQ ordering is stable, so rows that tie on every key keep their source order.
        rows = (ordered ?? (IEnumerable<Dictionary<string, object?>>)rows).ToList();

        // ---- Produce the result rows. ----
        var output = new List<ReportResultRowDto>();
        var truncated = false;
        void Add(ReportResultRowDto row)
        {
            // Once the cap is hit, later rows are dropped and the grand total is skipped, since it
            // would not match what is shown.
            if (output.Count >= MaxOutputRows) { truncated = true; return; }
            output.Add(row);
        }

        if (def.GroupBy.Count == 0)
        {
            // Without grouping, top N counts detail rows; with grouping it counts top-level groups
            // instead.
            if (def.Top > 0 && rows.Count > def.Top) rows = rows.Take(def.Top).ToList();
            foreach (var r in rows) Add(DataRow(r, cols));
        }
        else
        {
            var root = BuildGroups(rows, def.GroupBy, 0);
            // Only a summary reorders groups by an aggregate; with detail shown, groups stay in
            // key order from the row sort.
            if (def.SummaryOnly && def.Sort.Count > 0)
            {
                // "Sort by [Sales]" picks the highest sales first - and the top N stops at N.
                var s = def.Sort[0];
                var col = cols.FirstOrDefault(c => c.Key.Equals(s.Key, StringComparison.OrdinalIgnoreCase) || c.Def.Label.Equals(s.Key, StringComparison.OrdinalIgnoreCase));
                if (col != null)
                {
                    object? SortKeyOf(Group g) =>
                        def.GroupBy.Any(k => k.Equals(s.Key, StringComparison.OrdinalIgnoreCase)) ? g.Key : Aggregate(col, g.Rows, cols);
                    root = (s.Desc ? root.OrderByDescending(g => SortKeyOf(g), Comparer) : root.OrderBy(g => SortKeyOf(g), Comparer)).ToList();
                }
            }
            // For example, Top 5 over 12 states keeps the first 5 groups, each with all its cities
            // and rows.
            if (def.Top > 0 && root.Count > def.Top) root = root.Take(def.Top).ToList();

            void Print(Group g)
            {
                // Checked before the header so a group never prints its header without any of its
                // lines.
                if (output.Count >= MaxOutputRows) { truncated = true; return; }
                Add(SummaryRow("group", g.Level, Label(g.Key, def.GroupBy[g.Level], cols, fieldTypes), g.Rows, cols));
                if (g.Children != null) foreach (var ch in g.Children) Print(ch);
                else if (!def.SummaryOnly) foreach (var r in g.Rows) { if (output.Count >= MaxOutputRows) { truncated = true; return; } Add(DataRow(r, cols, g.Level + 1)); }
            }
            foreach (var g in root) Print(g);
            // The grand total is worked over only the rows of the groups that top N kept.
            rows = root.SelectMany(g => g.Rows).ToList();
        }

        // A grand total is only added when some column has a total, so a plain list gets no empty
        // line.
        if (def.ShowGrandTotal && cols.Any(c => c.Def.Total != "none") && !truncated)
            output.Add(SummaryRow("total", 0, "Total", rows, cols));

        if (truncated) notes.Add($"Only the first {MaxOutputRows:N0} lines are shown - add filters or a summary to see everything.");

        // ---- Hidden columns are dropped from the header and from every row. ----
        var resultCols = cols.Where(c => !c.Def.Hidden).Select(c =>
        {
            var labelOut = string.IsNullOrWhiteSpace(c.Def.Label) ? c.Def.Field ?? c.Key : c.Def.Label;
            var align = c.Type is "money" or "qty" or "number" or "percent" ? "right" : "left";
            return new ReportResultColumnDto(c.Key, labelOut, c.Type, c.Format, align, c.Def.Width, c.Def.Total);
        }).ToList();
        // Values are built for every column, hidden ones too, so formulas and totals can use them;
        // only here are hidden positions dropped, by index.
        var visible = cols.Select((c, i) => (c, i)).Where(x => !x.c.Def.Hidden).Select(x => x.i).ToList();
        var resultRows = output.Select(r => r with
        {
            Values = visible.Select(i => r.Values[i]).ToList(),
            Display = visible.Select(i => r.Display[i]).ToList()
        }).ToList();

        // Counts give the source rows and the rows left after filtering, before top N or the line
        // cap.
        return new ReportResultDto(name, from, to, resultCols, resultRows, source.Count, filteredCount, truncated, notes);
    }

    // ---- Grouping ---------------------------------------------------------

    private sealed class Group
    {
        public object? Key;
        public int Level;
        public List<Dictionary<string, object?>> Rows = new();
        public List<Group>? Children;
    }

    /// Rows sorted by <c>keys[level..]</c>, cut into runs where the key changes.
    private static List<Group> BuildGroups(List<Dictionary<string, object?>> rows, List<string> keys, int level)
    {
        var groups = new List<Group>();
        Group? cur = null;
        foreach (var r in rows)
        {
            // Rows must already be sorted on keys[level]; an unsorted input would split one key
            // into several groups.
            var key = Get(r, keys[level]);
            // Keys are cut with the report comparer, so all blank values fall into one group.
            if (cur == null || Comparer.Compare(cur.Key, key) != 0)
            {
                cur = new Group { Key = key, Level = level };
                groups.Add(cur);
            }
            cur.Rows.Add(r);
        }
        if (level + 1 < keys.Count)
            foreach (var g in groups) g.Children = BuildGroups(g.Rows, keys, level + 1);
        return groups;
    }

    /// <summary>The label a group's first cell carries, in the field's or column's format.</summary>
    private static string Label(object? key, string field, List<Col> cols, Dictionary<string, ReportFieldDto> fieldTypes)
    {
        // A source field's default format is used first; a column format is used only when the
        // group key names a column instead.
        var fmt = fieldTypes.TryGetValue(field, out var f) ? f.DefaultFormat
                : cols.FirstOrDefault(c => c.Key.Equals(field, StringComparison.OrdinalIgnoreCase) || c.Def.Label.Equals(field, StringComparison.OrdinalIgnoreCase))?.Format;
        return DesignerExpression.IsBlank(key) ? "(blank)" : DesignerExpression.Format(key, fmt);
    }

    private sealed class ValueComparer : IComparer<object?>
    {
        public int Compare(object? x, object? y)
        {
            var nx = DesignerExpression.IsBlank(x);
            var ny = DesignerExpression.IsBlank(y);
            // Blanks tie with each other, so blank keys group together and sort first ascending,
            // last descending.
            if (nx || ny) return nx == ny ? 0 : (nx ? -1 : 1);     // blanks sort before any value
            return DesignerExpression.Compare(x, y);
        }
    }

    private static readonly ValueComparer Comparer = new();

    // ---- Rows -------------------------------------------------------------

    private sealed record Col(ReportColumn Def, string Type, string Format, DesignerExpression? Expr, string Key);

    private static ReportResultRowDto DataRow(Dictionary<string, object?> r, List<Col> cols, int level = 0)
    {
        // Reads the "#" copy, which a later column sharing this column's label cannot overwrite.
        var values = cols.Select(c => Raw(r["#" + c.Key])).ToList();
        var shown = cols.Select(c => Display(r["#" + c.Key], c)).ToList();
        return new ReportResultRowDto("row", level, null, values, shown, null);
    }

    private static object? Get(Dictionary<string, object?> r, string key) => r.TryGetValue(key, out var v) ? v : null;

    /// The value as it stands - a number stays a number so the client can sort, sum and export it again.
    private static object? Raw(object? v) => v switch
    {
        null => null,
        DateOnly d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        decimal m => m,
        int or long or double or float => DesignerExpression.ToNumber(v!),
        bool => v,
        _ => DesignerExpression.ToText(v)     // Guid, TimeOnly, an enum - everything else a label is made of
    };

    private static string Display(object? v, Col c)
    {
        if (DesignerExpression.IsBlank(v)) return string.Empty;
        if (c.Format != null) return DesignerExpression.Format(v, c.Format);
        // Without a format, money gets "IN" and other decimals "0.##", so 12.50 shows as 12.5.
        return v is decimal n ? DesignerExpression.Format(n, c.Type == "money" ? "IN" : "0.##") : DesignerExpression.ToText(v);
    }

    /// A subtotal or grand total line. A formula total is worked out from the other columns' totals, not added up.
    private static ReportResultRowDto SummaryRow(string kind, int level, string label, List<Dictionary<string, object?>> rows, List<Col> cols)
    {
        var values = new List<object?>();
        var shown = new List<string>();

        // Aggregates first, so a formula total can use them ("gross profit", say, with margin after it).
        var aggScope = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in cols)
        {
            // Formula totals are left empty here and filled in the second pass, once every plain
            // total is in scope.
            if (c.Def.Total == "formula") { values.Add(null); shown.Add(string.Empty); continue; }
            var v = Aggregate(c, rows, cols);
            aggScope[c.Key] = v;
            if (!string.IsNullOrWhiteSpace(c.Def.Label)) aggScope[c.Def.Label.Trim()] = v;
            // TryAdd keeps a label or id already placed, so a field name only stands for a total
            // when nothing else uses it.
            if (c.Def.Field != null) aggScope.TryAdd(c.Def.Field, v);
            values.Add(Raw(v));
            shown.Add(v == null ? string.Empty : c.Def.Total == "count" ? DesignerExpression.Format(v, "0") : Display(v, c));
        }

        for (var i = 0; i < cols.Count; i++)
        {
            var c = cols[i];
            if (c.Def.Total != "formula" || c.Expr == null) continue;
            // The scope holds both the totals and each row, so a formula total can use totals and
            // the group's rows.
            var scope = new DesignerScope(aggScope, rows.Select(r => (IDesignerScope)new DesignerScope(r)).ToList());
            var v = c.Expr.Evaluate(scope);
            aggScope[c.Key] = v;
            if (!string.IsNullOrWhiteSpace(c.Def.Label)) aggScope[c.Def.Label.Trim()] = v;
            values[i] = Raw(v);
            shown[i] = Display(v, c);
        }

        return new ReportResultRowDto(kind, level, label, values, shown, rows.Count);
    }

    private static object? Aggregate(Col c, List<Dictionary<string, object?>> rows, List<Col> cols)
    {
        var vals = rows.Select(r => r["#" + c.Key]).ToList();
        switch (c.Def.Total)
        {
            case "count":
                // Count skips blanks and is a decimal so it formats and compares like other
                // numbers.
                return (decimal)vals.Count(v => !DesignerExpression.IsBlank(v));
            case "sum":
                return vals.Sum(DesignerExpression.ToNumber);
            case "avg":
                var nums = vals.Select(DesignerExpression.ToNumber).ToList();
                // Blanks count as ToNumber gives them, and the mean rounds to 4 places, so 1, 2, 2
                // gives 1.6667.
                return nums.Count == 0 ? 0m : decimal.Round(nums.Average(), 4, MidpointRounding.AwayFromZero);
            case "min":
                var lo = vals.Where(v => !DesignerExpression.IsBlank(v)).ToList();
                // Min and max skip blanks; a group with none gives null rather than a zero.
                return lo.Count == 0 ? null : lo.Min(Comparer);
            case "max":
                var hi = vals.Where(v => !DesignerExpression.IsBlank(v)).ToList();
                return hi.Count == 0 ? null : hi.Max(Comparer);
            default:
                return null;
        }
    }

    // ---- Filters ----------------------------------------------------------

    private static bool Passes(Dictionary<string, object?> r, ReportFilter f)
    {
        var val = Get(r, f.Field);
        var text = DesignerExpression.ToText(val);
        // A missing filter value is empty text, which every text contains, so "contains" then
        // keeps every row.
        var value = f.Value ?? string.Empty;

        return f.Op switch
        {
            "blank" => DesignerExpression.IsBlank(val),
            "notBlank" => !DesignerExpression.IsBlank(val),
            "contains" => text.Contains(value, StringComparison.OrdinalIgnoreCase),
            "notContains" => !text.Contains(value, StringComparison.OrdinalIgnoreCase),
            "startsWith" => text.StartsWith(value, StringComparison.OrdinalIgnoreCase),
            "endsWith" => text.EndsWith(value, StringComparison.OrdinalIgnoreCase),
            "in" => value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Any(v => DesignerExpression.Compare(val, Typed(val, v)) == 0),
            "between" => DesignerExpression.Compare(val, Typed(val, value)) >= 0 && DesignerExpression.Compare(val, Typed(val, f.Value2 ?? value)) <= 0,
            _ => Cmp()
        };

        bool Cmp()
        {
            int cmpv = DesignerExpression.Compare(val, Typed(val, value));
            return f.Op switch
            {
                "eq" => cmpv == 0,
                "ne" => cmpv != 0,
                "gt" => cmpv > 0,
                "ge" => cmpv >= 0,
                "lt" => cmpv < 0,
                "le" => cmpv <= 0,
                _ => true
            };
        }
    }

    /// The filter text as the same kind of value the row holds - a date compares as a date, not as text.
    private static object? Typed(object? like, string text) => like switch
    {
        DateOnly => DesignerExpression.ToDate(text) is { } d ? (object)d : text,
        decimal or int or long or double or float => DesignerExpression.IsNumeric(text) ? (object)DesignerExpression.ToNumber(text) : text,
        _ => text
    };
}
