/*
 * Immutable positional record holding a stock item group's name and parent name, plus a GUID that
 * defaults to null.
 */
namespace BranoRel.Application.Features.TallyImport.Dtos;

public record ParsedTallyStockItemGroup(
    string Name,
    string ParentName,
    string? TallyGuid = null);
