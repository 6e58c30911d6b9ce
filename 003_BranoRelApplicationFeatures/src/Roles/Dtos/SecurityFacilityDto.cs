namespace BranoRel.Application.Features.Roles.Dtos;

/// <summary>
/// Represents a facility available for security rule assignment.
/// </summary>
/// <param name="Id">The unique facility identifier.</param>
/// <param name="Name">The display name of the facility.</param>
/// <param name="Category">The facility category.</param>
/// <param name="ParentFacilityId">The parent facility identifier.</param>
public record SecurityFacilityDto(string Id, string Name, string Category, string ParentFacilityId);
