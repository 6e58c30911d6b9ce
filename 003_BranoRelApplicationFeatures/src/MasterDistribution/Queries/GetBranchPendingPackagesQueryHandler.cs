/*
 * Returns up to fifty published packages that a branch has not yet acknowledged, lowest package
 * number first, after a caller guard runs for the requested company and branch. Deliveries still
 * pending are marked delivered with one shared timestamp and saved before the package contents are
 * projected into download records.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Services;
using BranoRel.Application.Features.MasterDistribution.Dtos;
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.MasterDistribution.Queries;

public class GetBranchPendingPackagesQueryHandler
    : IRequestHandler<GetBranchPendingPackagesQuery, List<BranchMasterDownloadPackageDto>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public GetBranchPendingPackagesQueryHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<List<BranchMasterDownloadPackageDto>> Handle(GetBranchPendingPackagesQuery request, CancellationToken cancellationToken)
    {
        // Runs before any delivery is read or changed.
        await BranchCallerGuard.EnsureAsync(_db, _currentUser, request.CompanyId, request.BranchId, cancellationToken);
        // Any status other than Acknowledged is returned again, so a package keeps coming back
        // until acknowledged; beyond 50, later packages wait for another call.
        var pendingDeliveries = await _db.MasterBranchDeliveries
            .Include(d => d.Package)
            .Where(d => d.CompanyId == request.CompanyId &&
                        d.BranchId == request.BranchId &&
                        d.Status != MasterDeliveryStatus.Acknowledged &&
                        d.Package != null &&
                        d.Package.Status == MasterPackageStatus.Published)
            .OrderBy(d => d.Package!.PackageNumber)
            .Take(50)
            .ToListAsync(cancellationToken);

        // Taken once so every delivery marked in this batch records the same time.
        var deliveredAt = DateTimeOffset.UtcNow;
        // Deliveries already past Pending are returned but not marked again.
        foreach (var pending in pendingDeliveries.Where(d => d.Status == MasterDeliveryStatus.Pending))
        {
            pending.MarkDelivered(deliveredAt);
        }

        // Persists the delivery updates before the result list is built.
        await _db.SaveChangesAsync(cancellationToken);

        return pendingDeliveries
            .Select(d => new BranchMasterDownloadPackageDto(
                d.PackageId,
                d.Package!.PackageNumber,
                d.Package.Title,
                d.Package.ChecksumSha256,
                d.Package.PublishedAtUtc ?? d.Package.CreatedAtUtc,
                d.Package.PayloadJson))
            .ToList();
    }
}
