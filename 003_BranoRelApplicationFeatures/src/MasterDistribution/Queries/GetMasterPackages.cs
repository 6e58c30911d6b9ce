/*
 * Lists every master distribution package of a company, highest package number first, each as a
 * summary DTO with its target branch name and delivery counts. Packages are loaded with their
 * deliveries. Their distinct target branch ids are then resolved to names in one branch query, so
 * the names come from a dictionary and not from a query per package.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.MasterDistribution.Dtos;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.MasterDistribution.Queries;

public record GetMasterPackagesQuery(Guid CompanyId) :
    IRequest<List<MasterDistributionPackageDto>>,
    ICompanyScopedRequest;

public class GetMasterPackagesQueryHandler
    : IRequestHandler<GetMasterPackagesQuery, List<MasterDistributionPackageDto>>
{
    private readonly IApplicationDbContext _db;

    public GetMasterPackagesQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<List<MasterDistributionPackageDto>> Handle(
        GetMasterPackagesQuery request,
        CancellationToken cancellationToken)
    {
        var packages = await _db.MasterDistributionPackages
            .Include(p => p.Deliveries)
            .Where(p => p.CompanyId == request.CompanyId)
            .OrderByDescending(p => p.PackageNumber)
            .ToListAsync(cancellationToken);

        // Collect all unique branch IDs needed
        var branchIds = packages
            .Where(p => p.TargetBranchId.HasValue)
            .Select(p => p.TargetBranchId!.Value)
            .Distinct()
            .ToList();

        // Branches are matched by id only, with no company filter, because the ids come from this
        // company's packages. An empty id list yields an empty dictionary.
        var branchDict = await _db.Branches
            .Where(b => branchIds.Contains(b.Id))
            .ToDictionaryAsync(b => b.Id, b => b.BranchName, cancellationToken);

        // Select keeps the package-number order. A null target id, or one missing from the
        // dictionary, gives a null name. Four deliveries with one Acknowledged give counts of 4
        // and 1.
        return packages.Select(p => new MasterDistributionPackageDto(
            p.Id,
            p.CompanyId,
            p.PackageNumber,
            p.TargetBranchId,
            p.TargetBranchId.HasValue && branchDict.TryGetValue(p.TargetBranchId.Value, out var name)
                ? name : null,
            p.Title,
            p.Status,
            p.PublishedAtUtc,
            p.ChecksumSha256,
            p.Deliveries.Count,
            p.Deliveries.Count(d => d.Status == MasterDeliveryStatus.Acknowledged),
            p.CreatedAtUtc)).ToList();
    }
}
