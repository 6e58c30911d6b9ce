namespace ElraTro.Desktop.Core.Reports;

/// <summary>Semantic type of a <see cref="ReportColumn"/>; numbers are formatted by it (see <see cref="TB"/>).</summary>
public enum ColumnKind
{
    Text,
    Number,
    Date,
    Amount,
    Quantity,
    Rate,
    Percent,
    Count,
    Balance,
}
