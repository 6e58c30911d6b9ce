namespace BranoRel.Application.Features.GroupCompanies;

/// <summary>
/// Merges the same line from several companies into one row because the ledgers
/// share a name, and keeps a separate figure for each column. Used by the
/// statements and the trading account, which both present one column per company
/// rather than a single summed amount per row.
/// </summary>
public sealed class ColumnMerger
{
    private readonly int _columns;
    private readonly Dictionary<string, Row> _rows = new();

    public ColumnMerger(int columns) => _columns = columns;

    public void Add(int column, string name, string? groupName, decimal amount)
    {
        // The group name is part of the key: two ledgers of the same name under
        // different group lines stay separate rows.
        var key = GroupReportMath.Key(groupName) + "\u001f" + GroupReportMath.Key(name);
        if (!_rows.TryGetValue(key, out var row))
        {
            // The first spelling seen is the one displayed. Later " stores " or "STORES" lines add
            // to this row without renaming it.
            row = new Row { Name = name.Trim(), GroupName = groupName?.Trim(), Amounts = new decimal[_columns] };
            _rows[key] = row;
        }
        // The column must be between 0 and columns − 1, or the array write throws. Repeated adds
        // to the same row and column accumulate.
        row.Amounts[column] += amount;
    }

    /// <summary>
    /// Lines with a zero in every column are left out: a ledger that belongs to
    /// one company only and carries nothing for that period would otherwise show
    /// as nothing but blank cells.
    /// </summary>
    public IReadOnlyList<GroupStatementLineDto> ToLines(bool byTotalDescending)
    {
        var lines = _rows.Values
            .Where(r => r.Amounts.Any(a => a != 0))
            .Select(r => new GroupStatementLineDto(r.Name, r.GroupName, r.Amounts, r.Amounts.Sum()));

        return byTotalDescending
            ? lines.OrderByDescending(l => Math.Abs(l.Total)).ThenBy(l => l.Name, StringComparer.OrdinalIgnoreCase).ToList()
            : lines.OrderBy(l => l.GroupName ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                   .ThenBy(l => l.Name, StringComparer.OrdinalIgnoreCase)
                   .ToList();
    }

    private sealed class Row
    {
        public string Name = string.Empty;
        public string? GroupName;
        public decimal[] Amounts = Array.Empty<decimal>();
    }
}
