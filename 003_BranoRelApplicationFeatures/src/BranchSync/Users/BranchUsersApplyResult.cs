/*
 * Holds the role and user counts from one branch user sync, plus its warnings, and derives a
 * change flag and a one-line summary from them.
 */
namespace BranoRel.Application.Features.BranchSync.Users;

public sealed record BranchUsersApplyResult(
    int RolesAdded,
    int RolesUpdated,
    int UsersAdded,
    int UsersUpdated,
    int UsersRemoved,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Warnings are not counted here, so a sync where only UsersRemoved is 1 still returns true.
    /// </summary>
    public bool Changed => RolesAdded + RolesUpdated + UsersAdded + UsersUpdated + UsersRemoved > 0;

    public string Summary =>
        $"users from HQ: {UsersAdded} added, {UsersUpdated} updated, {UsersRemoved} removed; " +
        $"roles: {RolesAdded} added, {RolesUpdated} updated";
}
