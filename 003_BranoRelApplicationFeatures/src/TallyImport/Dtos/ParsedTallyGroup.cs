/*
 * Immutable positional record holding a group's name, parent name and primary-group hint, plus a
 * GUID that defaults to null.
 */
namespace BranoRel.Application.Features.TallyImport.Dtos;

public record ParsedTallyGroup(
    string Name,
    string ParentName,
    string PrimaryGroupHint,
    string? TallyGuid = null);
