/*
 * Looks up one master distribution package of a company by id, together with its delivery records.
 * It returns the package summary, the raw payload JSON and one status row per branch delivery. All
 * of the company's branches are loaded once into a dictionary keyed by id. That dictionary
 * supplies both the target branch name and each delivery's branch code and name, so there is no
 * query per delivery.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.MasterDistribution.Dtos;
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.MasterDistribution.Queries;

public record GetMasterPackageDetailsQuery(Guid CompanyId, Guid PackageId) :
    IRequest<MasterPackageDetailsDto>,
    ICompanyScopedRequest;

/// <summary>
/// Returns the package metadata + payload JSON + per-branch delivery status.
/// </summary>
public record MasterPackageDetailsDto(
    MasterDistributionPackageDto Package,
    string? PayloadJson,
    List<MasterBranchDeliveryDto> Deliveries);

public class GetMasterPackageDetailsQueryHandler
    : IRequestHandler<GetMasterPackageDetailsQuery, MasterPackageDetailsDto>
{
    private readonly IApplicationDbContext _db;

    public GetMasterPackageDetailsQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<MasterPackageDetailsDto> Handle(
        GetMasterPackageDetailsQuery request,
        CancellationToken cancellationToken)
    {
        // Matching on CompanyId as well as Id means a package id belonging to another company
        // gives not-found instead of its data.
        var package = await _db.MasterDistributionPackages
            .Include(p => p.Deliveries)
            .FirstOrDefaultAsync(p =>
                p.CompanyId == request.CompanyId && p.Id == request.PackageId,
                cancellationToken);

        if (package is null)
            throw new NotFoundException(nameof(MasterDistributionPackage), request.PackageId);

        string? branchName = null;
        Branch? targetBranch = null;

        // The branches are loaded whole rather than narrowed to the delivery branch ids, and
        // lookups in this dictionary take the place of a join.
        var branches = await _db.Branches
            .Where(b => b.CompanyId == request.CompanyId)
            .ToDictionaryAsync(b => b.Id, b => b, cancellationToken);

        // A package without a target branch, or whose target is not among the company's branches,
        // keeps a null branch name.
        if (package.TargetBranchId.HasValue)
        {
            if (branches.TryGetValue(package.TargetBranchId.Value, out targetBranch))
                branchName = targetBranch.BranchName;
        }

        // Both counts are computed in memory from the included deliveries. For example, three
        // deliveries with two Acknowledged give a total of 3 and an acknowledged count of 2.
        var packageDto = new MasterDistributionPackageDto(
            package.Id,
            package.CompanyId,
            package.PackageNumber,
            package.TargetBranchId,
            branchName,
            package.Title,
            package.Status,
            package.PublishedAtUtc,
            package.ChecksumSha256,
            package.Deliveries.Count,
            package.Deliveries.Count(d => d.Status == MasterDeliveryStatus.Acknowledged),
            package.CreatedAtUtc);

        // A delivery whose branch id is missing from the dictionary is still listed, with
        // placeholder code and name instead of an error.
        var deliveryDtos = package.Deliveries.Select(d =>
        {
            branches.TryGetValue(d.BranchId, out var branch);
            return new MasterBranchDeliveryDto(
                d.Id,
                d.PackageId,
                d.BranchId,
                branch?.BranchCode ?? "UNKNOWN",
                branch?.BranchName ?? "Unknown Branch",
                d.Status,
                d.DeliveredAtUtc,
                d.AcknowledgedAtUtc,
                d.ErrorMessage);
        }).ToList();

        return new MasterPackageDetailsDto(
            packageDto,
            package.PayloadJson,
            deliveryDtos);
    }
}
