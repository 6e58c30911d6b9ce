/*
 * Handles roles and users, plus the permission, security-facility and report-key catalogs. None of
 * its methods takes a company id, unlike the company-scoped interfaces in this folder.
 */
using BranoRel.Application.Features.Roles.Commands;
using BranoRel.Application.Features.Roles.Dtos;
using BranoRel.Application.Features.Roles.Queries;
using BranoRel.Application.Features.Users.Commands;
using BranoRel.Application.Features.Users.Dtos;

namespace ElraTro.Desktop.Client.Apis;

public interface IAdministrationApi
{
    Task<IReadOnlyList<RoleDto>> GetRolesAsync(CancellationToken ct = default);
    Task<RoleDto> CreateRoleAsync(CreateRoleCommand command, CancellationToken ct = default);
    Task<RoleDto> UpdateRoleAsync(Guid roleId, UpdateRoleCommand command, CancellationToken ct = default);
    Task DeleteRoleAsync(Guid roleId, CancellationToken ct = default);
    Task<IReadOnlyList<PermissionDto>> GetPermissionCatalogAsync(CancellationToken ct = default);
    /// <summary>
    /// The return type is written fully qualified, naming the Roles.Dtos namespace explicitly.
    /// </summary>
    Task<BranoRel.Application.Features.Roles.Dtos.SecurityFacilityMetadataDto> GetSecurityFacilitiesAsync(CancellationToken ct = default);
    Task<IReadOnlyList<ReportKeyDto>> GetReportKeyCatalogAsync(CancellationToken ct = default);

    Task<IReadOnlyList<UserDto>> GetUsersAsync(CancellationToken ct = default);
    Task<UserDto> CreateUserAsync(CreateUserCommand command, CancellationToken ct = default);
    Task<UserDto> UpdateUserAsync(Guid userId, UpdateUserCommand command, CancellationToken ct = default);
    /// <summary>
    /// Takes the new password as a separate string argument, not as a command object.
    /// </summary>
    Task ResetPasswordAsync(Guid userId, string newPassword, CancellationToken ct = default);
}
