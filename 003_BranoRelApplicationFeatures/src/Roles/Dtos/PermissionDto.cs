/*
 * Carries a permission key together with its module and action strings.
 */
namespace BranoRel.Application.Features.Roles.Dtos;

public record PermissionDto(string Key, string Module, string Action);
