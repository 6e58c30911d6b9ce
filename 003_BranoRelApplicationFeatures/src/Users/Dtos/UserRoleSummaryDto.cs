/*
 * Carries a role's id and name for listing a user's roles.
 */
namespace BranoRel.Application.Features.Users.Dtos;

public record UserRoleSummaryDto(Guid RoleId, string RoleName);
