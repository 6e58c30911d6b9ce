using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.MasterImport.Commands;

/// <summary>
/// Stage 2 of a new-masters upload, read-only: dry-runs a parsed grid and reports per row
/// whether it would be created cleanly or rejected — and why — without writing a thing.
/// </summary>
/// <param name="UpdateExisting">
/// Stage 2 ("Include existing rows"): also judge rows whose name already exists — a no-op if
/// every cell matches, an "Update" if something would change.
/// </param>
public record ValidateNewMastersCommand(
    Guid CompanyId,
    string MasterType,
    List<Dictionary<string, string>> Rows,
    bool UpdateExisting = false) : IRequest<MasterValidationResultDto>, ICompanyScopedRequest;

/// <summary>One uploaded row and the verdict the real create will reach.</summary>
/// <param name="Status">Create · Update · ReRootParent · NoChange · Exists · Error</param>
public record MasterRowCheckDto(int Row, string? Name, string Status, List<string> Messages);

/// <summary>
/// What the upload would do if committed: row counts plus which child masters it would
/// conjure into existence and which new parent categories it would create.
/// </summary>
public record MasterValidationResultDto(
    string MasterType,
    int Total,
    int ToCreate,
    int Existing,
    int WithErrors,
    List<MasterRowCheckDto> Rows,
    List<string> NewGroups,
    List<string> NewCategories,
    List<string> NewUnits,
    // Rows that would be re-rooted and/or changed; 0 when not counted.
    int ToUpdate = 0,
    // Names in the upload that match a soft-deleted master of the same type — committing
    // would restore them. Null when there are none.
    List<string>? RestoresFromRecycleBin = null);
