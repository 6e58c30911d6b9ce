/*
 * Immutable data records carry an export profile's settings, its last-run results and its export
 * targets, with each profile holding a list of target records.
 */
using MediatR;

namespace BranoRel.Application.Features.TallyImport.AutoExport;

public sealed record TallyExportProfileDto(
    Guid Id,
    string Name,
    bool IsEnabled,
    Guid RunnerBranchId,
    string RunnerBranchName,
    List<Guid> BranchIds,
    bool PerBranch,
    string TallyCompanyName,
    bool WithInventory,
    bool IncludeMasters,
    DateOnly FromDate,
    int IntervalMinutes,
    bool RunRequested,
    DateTimeOffset? LastRunAtUtc,
    DateTimeOffset? LastSuccessAtUtc,
    bool? LastRunOk,
    string? LastMessage,
    int LastCreated,
    int LastAltered,
    int LastErrors,
    string? LastMachine,
    DateTimeOffset? WatermarkUtc,
    DateTimeOffset? NextRunAtUtc,
    List<TallyExportTargetDto> Targets,
    bool RunnerOnline);

/// <summary>
/// BranchId is nullable, so a target record can carry a label and company name without any branch.
/// </summary>
public sealed record TallyExportTargetDto(Guid? BranchId, string Label, string TallyCompanyName);
