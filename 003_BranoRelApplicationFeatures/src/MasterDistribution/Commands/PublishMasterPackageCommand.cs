/*
 * Publishes a company's existing master package and queues a delivery record for each chosen
 * branch. The handler loads the package with its deliveries, stamps it published at the current
 * UTC time, and picks branches by one of three rules. It then adds a delivery only for branches
 * that have none and saves everything in one call, returning true whenever it finishes.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.MasterDistribution.Commands;

public record PublishMasterPackageCommand(Guid CompanyId, Guid PackageId, List<Guid>? BranchIds = null) : IRequest<bool>, ICompanyScopedRequest;

public class PublishMasterPackageCommandHandler : IRequestHandler<PublishMasterPackageCommand, bool>
{
    private readonly IApplicationDbContext _db;
    public PublishMasterPackageCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<bool> Handle(PublishMasterPackageCommand request, CancellationToken cancellationToken)
    {
        MasterDistributionPackage package = await _db.MasterDistributionPackages
            .Include(p => p.Deliveries)
            .FirstOrDefaultAsync(p => p.CompanyId == request.CompanyId && p.Id == request.PackageId, cancellationToken)
            ?? throw new NotFoundException(nameof(MasterDistributionPackage), request.PackageId);

        package.Publish(DateTimeOffset.UtcNow);

        List<Branch> branches;
        List<Guid>? chosen = request.BranchIds;
        // An explicit branch list takes precedence over the package's target. Only this company's
        // active, non-headquarters branches in the list are kept, and if none remain a validation
        // error is thrown before anything is saved.
        if (chosen is { Count: > 0 })
        {
            branches = await _db.Branches
                .Where(b => b.CompanyId == request.CompanyId && chosen.Contains(b.Id) && b.IsActive && !b.IsHeadquarters)
                .ToListAsync(cancellationToken);
            if (branches.Count == 0) throw new FluentValidation.ValidationException("None of the chosen branches is active. Activate the branch first.");
        }
        else if (package.TargetBranchId.HasValue)
        {
            // Unlike the other two rules, the stored target is not filtered by the headquarters
            // flag. If the target is inactive, no deliveries are added, yet the package is still
            // published.
            branches = await _db.Branches
                .Where(b => b.CompanyId == request.CompanyId && b.Id == package.TargetBranchId.Value && b.IsActive)
                .ToListAsync(cancellationToken);
        }
        else
        {
            // With no list and no target, the package goes to every active non-headquarters branch
            // of the company.
            branches = await _db.Branches
                .Where(b => b.CompanyId == request.CompanyId && b.IsActive && !b.IsHeadquarters)
                .ToListAsync(cancellationToken);
        }

        foreach (Branch branch in branches)
        {
            // The deliveries loaded through Include let a repeat publish skip branches that
            // already have a delivery, so calling this again adds only the missing ones.
            bool exists = package.Deliveries.FirstOrDefault(d => d.BranchId == branch.Id) != null;
            if (exists) continue;

            MasterBranchDelivery delivery = MasterBranchDelivery.Create(request.CompanyId, package.Id, branch.Id);
            _db.MasterBranchDeliveries.Add(delivery);
        }

        await _db.SaveChangesAsync(cancellationToken);
        return true;
    }
}
