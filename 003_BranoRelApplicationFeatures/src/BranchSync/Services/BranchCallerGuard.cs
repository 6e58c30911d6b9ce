using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.Services;

/// <summary>Resolves the calling branch from its sync credential and refuses it once HQ has revoked that device,
/// so a revoked branch is locked out on its next call.</summary>
public static class BranchCallerGuard
{
    public static async Task<(Branch Branch, BranchSyncCredential Credential)> EnsureAsync(
        IApplicationDbContext db, ICurrentUserService currentUser, Guid companyId, Guid branchId, CancellationToken ct)
    {
        // The caller's user id is taken as the credential id, so only sync-credential principals
        // carrying Branches.Sync get past here.
        if (!currentUser.HasPermission("Branches.Sync") || currentUser.UserId is not { } credentialId)
        {
            throw new ForbiddenException("This endpoint is only for an enrolled branch Sync Center.");
        }

        var credential = await db.BranchSyncCredentials.FirstOrDefaultAsync(c => c.Id == credentialId, ct);
        // A missing credential and a deactivated one give the same revoked message.
        if (credential is null || !credential.IsActive)
        {
            throw new ForbiddenException("This branch device has been revoked at HQ. Enrol it again with a new code from HQ.");
        }

        // Checked before loading the branch, so a valid device cannot reach another branch's sync
        // data.
        if (credential.CompanyId != companyId || credential.BranchId != branchId)
        {
            throw new ForbiddenException("This device is enrolled for a different branch.");
        }

        var branch = await db.Branches.FirstOrDefaultAsync(b => b.Id == branchId && b.CompanyId == companyId, ct)
            ?? throw new NotFoundException(nameof(Branch), branchId);
        // Both flags must agree; an active branch whose activation status is anything else stays
        // paused.
        if (!branch.IsActive || branch.ActivationStatus != BranchActivationStatus.Active)
        {
            throw new ForbiddenException($"Branch {branch.BranchCode} is {branch.ActivationStatus} at HQ - sync is paused until HQ re-activates it.");
        }

        // Heartbeat: every authenticated sync call proves this branch is online.
        var now = DateTimeOffset.UtcNow;
        // Heartbeats are set only after every check passes, so refused calls never mark a branch
        // online.
        credential.Touch(now);
        branch.Heartbeat(now);

        return (branch, credential);
    }
}
