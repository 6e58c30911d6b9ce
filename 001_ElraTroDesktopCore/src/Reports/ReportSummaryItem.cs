namespace ElraTro.Desktop.Core.Reports;

/// <summary>A single label/value row for a report's summary block.</summary>
public record ReportSummaryItem(string Label, string Value)
{
    /// <summary>
    /// Defaults to the enum's zero value when not set.
    /// </summary>
    public SummaryTone Tone { get; init; }
}
