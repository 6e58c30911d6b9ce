namespace ElraTro.Desktop.Core.Reports;

/// <summary>Colour tone of a <see cref="ReportSummaryItem"/>.</summary>
public enum SummaryTone
{
    /// <summary>No tone; the default.</summary>
    Neutral,
    Positive,
    Negative,
    Warning,
    Accent,

    Good = Positive,
    Bad = Negative,
    Warn = Warning,
    Caution = Warning,
}
