/*
 * Checks a company's satellite-branch licence cap before a branch is added. It counts that
 * company's existing non-headquarters, non-decommissioned branches in the database and throws a
 * conflict when the count already meets the cap.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Branches.Commands;

// Licence cap on satellite branches. Head office and decommissioned branches do not count.
// A missing guard or a non-positive cap means unlimited.
internal static class BranchLicenseLimit
{
    public static async Task EnsureCanAddAsync(
        IApplicationDbContext db, ILicenseGuard? guard, Guid companyId, Guid? exceptBranchId, CancellationToken ct)
    {
        var max = guard?.MaxBranches ?? 0;
        if (max <= 0)
            return;

        // When exceptBranchId is set, that branch is left out of the count; when it is null, every
        // matching branch is counted.
        var registered = await db.Branches.AsNoTracking().CountAsync(
            b => b.CompanyId == companyId
                 && !b.IsHeadquarters
                 && b.ActivationStatus != BranchActivationStatus.Decommissioned
                 && (exceptBranchId == null || b.Id != exceptBranchId.Value),
            ct);

        // For example, with max 3, a count of 3 throws, while a count of 2 passes, so adding one
        // branch brings the total to at most 3.
        if (registered >= max)
            throw new ConflictException(
                $"Your licence allows {max} branch(es) and {registered} are registered. Decommission a branch you no longer use, or ask Northbeam Systems to allow more branches.");
    }
}
