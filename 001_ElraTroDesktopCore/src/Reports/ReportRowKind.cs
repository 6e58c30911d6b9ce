namespace ElraTro.Desktop.Core.Reports;

/// <summary>
/// Role of one report row (<see cref="ReportRowInfo.Kind"/>). The screen names some kinds
/// differently from the layout builders; those names are the same values.
/// </summary>
public enum ReportRowKind
{
    /// <summary>A plain entry row; the default.</summary>
    Detail,
    Heading,
    Group,
    Subtotal,
    Total,
    GrandTotal,
    DrilledTotal,
    /// <summary>A blank separator row the screen inserts.</summary>
    Spacer,

    Entry = Detail,
    Header = Heading,
    MinorTotal = Subtotal,
    MajorTotal = Total,
}
