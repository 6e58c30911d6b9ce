namespace BranoRel.Application.Features.BranchSync.HqDashboard;

/// <summary>
/// One ABC category row — class letter, count, count share, value, value share.
/// </summary>
public sealed record AbcClassDto(
    string Class,
    int Count,
    decimal CountPercent,
    decimal Value,
    decimal ValuePercent);

/// <summary>
/// Full ABC / Pareto output — class summary, Pareto rows, and the
/// supporting thresholds.
/// </summary>
public sealed record AbcAnalysisDto(
    string Dimension,
    string Measure,
    DateOnly FromDate,
    DateOnly ToDate,
    Guid? BranchId,
    decimal APercent,
    decimal BPercent,
    decimal Total,
    IReadOnlyList<AbcClassDto> Classes,
    IReadOnlyList<AbcRowDto> Rows);
