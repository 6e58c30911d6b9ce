/*
 * Updates a branch's contact and tax details and, when asked, its number series, then saves and
 * returns the branch as a BranchDto. The branch is loaded with Sites included, because the
 * returned DTO reports the site count. Details are updated before the series check runs, so the
 * check receives the new Gstin.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Branches.Dtos;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Branches.Commands;

public class UpdateBranchCommandHandler : IRequestHandler<UpdateBranchCommand, BranchDto>
{
    private readonly IApplicationDbContext _db;

    public UpdateBranchCommandHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<BranchDto> Handle(UpdateBranchCommand request, CancellationToken cancellationToken)
    {
        var branch = await _db.Branches
            .Include(b => b.Sites)
            .FirstOrDefaultAsync(b => b.CompanyId == request.CompanyId && b.Id == request.BranchId, cancellationToken)
            ?? throw new NotFoundException("Branch", request.BranchId);

        branch.UpdateDetails(
            request.BranchName,
            request.Address,
            request.City,
            request.State,
            request.Pincode,
            request.PhoneNumber,
            request.Email,
            request.Gstin);

        // If either value is non-null, both are used. For example, prefix "X" with a null suffix
        // passes the null suffix to both the check and SetNumberSeries.
        if (request.NumberPrefix is not null || request.NumberSuffix is not null)
        {
            // The check runs before SaveChangesAsync. If the series is invalid or already in use,
            // it throws and none of the changes are saved, including the detail updates above.
            await BranchNumberSeriesCheck.EnsureValidAndUniqueAsync(
                _db, request.CompanyId, branch.Id, branch.BranchCode, branch.IsHeadquarters,
                request.NumberPrefix, request.NumberSuffix, cancellationToken, branch.Gstin);
            branch.SetNumberSeries(request.NumberPrefix, request.NumberSuffix);
        }
        await _db.SaveChangesAsync(cancellationToken);
        return new BranchDto(
            branch.Id,
            branch.CompanyId,
            branch.BranchCode,
            branch.BranchName,
            branch.Address,
            branch.City,
            branch.State,
            branch.Pincode,
            branch.PhoneNumber,
            branch.Email,
            branch.Gstin,
            branch.IsHeadquarters,
            branch.IsActive,
            branch.ActivationStatus,
            branch.LastSyncAtUtc,
            branch.SyncSchemaVersion,
            branch.InstallationId,
            branch.Sites.Count,
            branch.EffectiveNumberSeries.Prefix,
            branch.EffectiveNumberSeries.Suffix);
    }
}
