using System.Text.Json;

namespace ElraTro.Desktop.Core.Reports;

/// <summary>
/// Builds one <see cref="ReportTable"/>. Column roles are declared, never inferred from header text.
///
/// Usage:
/// <code>
/// var doc = new TB("Sales Register").Date().Text("Invoice No").Text("Customer").Amt("Total").Detail(date, number, name, total).Done();
/// </code>
/// Row cells are passed as values: strings are kept as they are, numbers and dates are formatted by
/// the column's kind.
/// </summary>
internal sealed class TB
{
    /// <summary>
    /// The table is filled in place. Done returns this same instance.
    /// </summary>
    public ReportTable T { get; }

    public TB(string title) => T = new ReportTable { Title = title, IsLayout = true };

    private TB Add(string header, ColumnKind kind, string? band, double width)
    {
        // Ids come from position (c0, c1, ...). Every kind except Text and Date is flagged
        // numeric.
        T.Columns.Add(new ReportColumn($"c{T.Columns.Count}", header, kind != ColumnKind.Text && kind != ColumnKind.Date)
        {
            Kind = kind,
            Band = band,
            Width = width,
        });
        return this;
    }

    public TB Text(string h, double w = 0) => Add(h, ColumnKind.Text, null, w);
    /// <summary>
    /// Date is the only column given a fixed width; the others pass their given width or 0.
    /// </summary>
    public TB Date(string h = "Date") => Add(h, ColumnKind.Date, null, 118);
    public TB Amt(string h, string? band = null) => Add(h, ColumnKind.Amount, band, 0);
    public TB Qty(string h, string? band = null) => Add(h, ColumnKind.Quantity, band, 0);
    public TB Rate(string h, string? band = null) => Add(h, ColumnKind.Rate, band, 0);
    public TB Pct(string h, string? band = null) => Add(h, ColumnKind.Percent, band, 0);
    public TB Cnt(string h, string? band = null) => Add(h, ColumnKind.Count, band, 0);
    public TB Bal(string h, string? band = null) => Add(h, ColumnKind.Balance, band, 0);

    public int Count => T.Rows.Count;

    /// <summary>Add one row. Values are pre-formatted strings (pass the Fmt class to keep units &
    /// formatting consistent across an entire report). Pass an <see cref="object"/> for a raw number
    /// and it is formatted by the column's kind.</summary>
    public TB Row(object?[] values, ReportRowKind kind = ReportRowKind.Detail, int level = 0,
                  ReportRowMetadata? meta = null, string? key = null, string? parent = null, bool alert = false)
    {
        // Each row has exactly one cell per column. Extra values are dropped and missing ones stay
        // null.
        var cells = new string?[T.Columns.Count];
        for (var i = 0; i < cells.Length; i++)
            cells[i] = i < values.Length ? Format(values[i], T.Columns[i].Kind) : null;

        // Rows, RowMetadata and RowInfo are parallel lists, so each Add must happen on all three
        // together.
        T.Rows.Add(cells);
        T.RowMetadata.Add(meta ?? new ReportRowMetadata());
        T.RowInfo.Add(new ReportRowInfo { Kind = kind, Level = level, Key = key, ParentKey = parent, Alert = alert });
        return this;
    }

    public TB Detail(params object?[] values) => Row(values);
    public TB Total(params object?[] values) => Row(values, ReportRowKind.Total);
    /// <summary>
    /// The heading text lands in the first column only, and the remaining cells are null.
    /// </summary>
    public TB Heading(string text) => Row([text], ReportRowKind.Heading);

    /// <summary>Start the exported layout compact (item-wide reports). The user can still relax it.</summary>
    public TB Condensed() { T.StartCondensed = true; return this; }

    public ReportTable Done(string? note = null) { T.Note = note; return T; }

    /// <summary>
    /// Strings pass through untouched, so a pre-formatted value skips the column's kind. A NaN or
    /// infinite double throws when cast to decimal.
    /// </summary>
    private static string? Format(object? v, ColumnKind kind) => v switch
    {
        null => null,
        string s => s,
        DateOnly d => Fmt.Date(d),
        decimal d => FormatNumber(d, kind),
        int i => FormatNumber(i, kind),
        long l => FormatNumber(l, kind),
        double d => FormatNumber((decimal)d, kind),
        _ => v.ToString(),
    };

    /// <summary>
    /// Text and Date columns that receive a number get at most two decimals with no grouping.
    /// </summary>
    private static string FormatNumber(decimal d, ColumnKind kind) => kind switch
    {
        ColumnKind.Amount => Fmt.Amt(d),
        ColumnKind.Rate => Fmt.Rate(d),
        ColumnKind.Quantity => Fmt.Qty(d),
        ColumnKind.Percent => Fmt.Pct(d),
        ColumnKind.Count => Fmt.Cnt(d),
        ColumnKind.Balance => Fmt.Bal(d),
        _ => d.ToString("0.##", Fmt.India),
    };
}
