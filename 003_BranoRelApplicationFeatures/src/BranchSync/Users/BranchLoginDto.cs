namespace BranoRel.Application.Features.BranchSync.Users;

/// <summary>
/// A branch-scoped login account.
/// PasswordHash is intentionally absent.
/// </summary>
public sealed record BranchLoginDto(Guid UserId, Guid BranchId, Guid RoleId, string RoleName);
