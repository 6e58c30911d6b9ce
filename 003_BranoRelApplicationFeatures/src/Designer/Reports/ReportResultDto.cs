namespace BranoRel.Application.Features.Designer.Reports;

/// <summary>
/// The answer a report gives, already summed and ready for the grid to draw.
/// The grid builds its table head from <see cref="Columns"/>.
/// </summary>
public record ReportResultDto(
    string                            Name,
    DateOnly?                         FromDate,
    DateOnly?                         ToDate,
    IReadOnlyList<ReportResultColumnDto> Columns,
    IReadOnlyList<ReportResultRowDto> Rows,
    int                               SourceRowCount,
    int                               MatchedRowCount,
    bool                              Truncated,
    IReadOnlyList<string>             Warnings);
