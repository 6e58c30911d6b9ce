namespace BranoRel.Application.Features.GroupCompanies;

/// <summary>
/// Merges ranked rows from several companies into one combined, sortable
/// list. Amounts for the same row are summed into that company's column,
/// and rows are ranked by the total. Rows whose keys from
/// <see cref="GroupReportMath.Key"/> match are merged into one row.
/// </summary>
internal sealed class RankedMerger
{
    internal sealed class Row
    {
        public string Key = string.Empty;
        public string Name = string.Empty;
        public string? Detail;
        public decimal[] Amounts = [];
        public decimal[] Extras = [];
        /// <summary>
        /// The total covers the company columns only; extras never affect the ranking.
        /// </summary>
        public decimal Total => Amounts.Sum();
    }

    private readonly int _columns;
    private readonly int _extras;
    private readonly Dictionary<string, Row> _rows = new();

    public RankedMerger(int columns, int extras)
    {
        _columns = columns;
        _extras = extras;
    }

    /// <summary>
    /// The unit separator keeps name and detail apart, so name "AB" with detail "C" cannot collide
    /// with name "A" with detail "BC".
    /// </summary>
    public static string KeyOf(string name, string? detail) =>
        GroupReportMath.Key(name) + "\u001F" + GroupReportMath.Key(detail);

    /// <summary>Adds one member's amounts for this row, main and extras at once.</summary>
    public void Add(int column, string name, string? detail, decimal main, params decimal[] extras)
    {
        string key = KeyOf(name, detail);
        if (!_rows.TryGetValue(key, out Row? row))
        {
            // The first spelling seen for a key is kept for display. Later variants that give the
            // same key only add to the amounts.
            row = new Row
            {
                Key = key,
                Name = name.Trim(),
                Detail = string.IsNullOrWhiteSpace(detail) ? null : detail.Trim(),
                Amounts = new decimal[_columns],
                Extras = new decimal[_extras],
            };
            _rows[key] = row;
        }

        // The column must be below the count given to the constructor, or this throws.
        row.Amounts[column] += main;
        // Extras beyond the configured count are ignored, and missing ones leave the rest
        // unchanged.
        for (var i = 0; i < _extras && i < extras.Length; i++)
            row.Extras[i] += extras[i];
    }

    /// <summary>
    /// The combined rows, leaving out those that are zero throughout,
    /// biggest first.
    /// </summary>
    public List<Row> Ranked() =>
        _rows.Values
            .Where(r => r.Amounts.Any(a => a != 0) || r.Extras.Any(e => e != 0))
            .OrderByDescending(r => Math.Abs(r.Total))
            .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.Detail, StringComparer.OrdinalIgnoreCase)
            .ToList();
}
