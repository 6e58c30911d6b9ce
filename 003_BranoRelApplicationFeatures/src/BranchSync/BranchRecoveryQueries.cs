/*
 * Serves a branch's recovery master data: after the branch caller check, it calls
 * BranchRecoveryData.OpenAuthorizationAsync and saves the context. It then reads the company's
 * master distribution packages that are not Superseded and are either untargeted or aimed at this
 * branch, returning only their PayloadJson strings ordered by PackageNumber.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Services;
using BranoRel.Domain.Entities.MultiBranch;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync;

/// <summary>
/// Pulls every non-archived MASTER package for one branch: the HQ-wide
/// packages plus those targeted at the requested branch, in package order.
/// </summary>
public record GetBranchRecoveryMastersQuery(Guid CompanyId, Guid BranchId) : IRequest<List<string>>, ICompanyScopedRequest;

public class GetBranchRecoveryMastersQueryHandler : IRequestHandler<GetBranchRecoveryMastersQuery, List<string>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public GetBranchRecoveryMastersQueryHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<List<string>> Handle(GetBranchRecoveryMastersQuery request, CancellationToken ct)
    {
        await BranchCallerGuard.EnsureAsync(_db, _currentUser, request.CompanyId, request.BranchId, ct);
        await BranchRecoveryData.OpenAuthorizationAsync(_db, request.CompanyId, request.BranchId, ct);
        // Saving before the read persists any changes OpenAuthorizationAsync made on the context,
        // even though its result is not used in this handler.
        await _db.SaveChangesAsync(ct);

        // A package with a null TargetBranchId is sent to every branch; when nothing matches, an
        // empty list is returned.
        return await _db.MasterDistributionPackages
            .AsNoTracking()
            .Where(p => p.CompanyId == request.CompanyId
                        && p.Status != BranoRel.Domain.Enums.MasterPackageStatus.Superseded
                        && (p.TargetBranchId == null || p.TargetBranchId == request.BranchId))
            .OrderBy(p => p.PackageNumber)
            .Select(p => p.PayloadJson)
            .ToListAsync(ct);
    }
}
