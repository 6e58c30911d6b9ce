/*
 * Describes one security facility, optionally nested under a parent facility's Id.
 */
namespace BranoRel.Application.Features.Roles.Security;

public record SecurityFacilityItem(
    string Id,
    string Name,
    string Category,
    string? ParentFacilityId = null);
