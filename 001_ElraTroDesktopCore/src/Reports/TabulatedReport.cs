namespace ElraTro.Desktop.Core.Reports;

/// <summary>
/// A decoded report ready for rendering: a summary block, some tables, and an optional banner note.
/// </summary>
public class TabulatedReport
{
    public List<ReportSummaryItem> Summary { get; } = new();
    public List<ReportTable> Tables { get; } = new();
    /// <summary>
    /// Null when no note; Tabulate never sets it.
    /// </summary>
    public string Banner { get; set; }
}
