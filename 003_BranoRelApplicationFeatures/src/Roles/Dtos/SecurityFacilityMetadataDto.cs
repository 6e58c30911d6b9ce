namespace BranoRel.Application.Features.Roles.Dtos;

/// <summary>
/// Represents security facility metadata including facilities, access types, and rule types.
/// </summary>
/// <param name="Facilities">The available facilities.</param>
/// <param name="AccessTypes">The available access types.</param>
/// <param name="RuleTypes">The available rule types.</param>
public record SecurityFacilityMetadataDto(
    IReadOnlyList<SecurityFacilityDto> Facilities,
    IReadOnlyList<string> AccessTypes,
    IReadOnlyList<string> RuleTypes);
