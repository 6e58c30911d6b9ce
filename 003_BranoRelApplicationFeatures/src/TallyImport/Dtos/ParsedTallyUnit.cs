/*
 * Immutable positional record holding a unit's symbol, its name and an integer count of decimal
 * places.
 */
namespace BranoRel.Application.Features.TallyImport.Dtos;

public record ParsedTallyUnit(
    string Symbol,
    string Name,
    int DecimalPlaces);
