/*
 * Loads one branch of a company with its sites and maps it to a BranchDto. It raises
 * NotFoundException when the branch is missing from that company or is hidden from the current
 * user.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Policy;
using BranoRel.Application.Features.Branches.Dtos;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Branches.Queries;

public record GetBranchByIdQuery(Guid CompanyId, Guid BranchId) : IRequest<BranchDto>, ICompanyScopedRequest;

public class GetBranchByIdQueryHandler : IRequestHandler<GetBranchByIdQuery, BranchDto>
{
    private readonly IApplicationDbContext _db;
    /// <summary>
    /// Optional: when no user service is supplied, the visibility check is skipped and any branch
    /// of the company is returned.
    /// </summary>
    private readonly ICurrentUserService? _user;

    public GetBranchByIdQueryHandler(IApplicationDbContext db, ICurrentUserService? user = null)
    {
        _db = db;
        _user = user;
    }

    public async Task<BranchDto> Handle(GetBranchByIdQuery request, CancellationToken cancellationToken)
    {
        // Matching on both CompanyId and Id means a branch id that belongs to another company is
        // reported as not found.
        var b = await _db.Branches
            .Include(x => x.Sites)
            .FirstOrDefaultAsync(x => x.CompanyId == request.CompanyId && x.Id == request.BranchId, cancellationToken)
            ?? throw new NotFoundException(nameof(BranoRel.Domain.Entities.MultiBranch.Branch), request.BranchId);

        // Only branches the current user may see are returned. `null` => unrestricted.
        if (_user != null)
        {
            var allowed = await BranchScope.AllowedAsync(_db, _user, request.CompanyId, cancellationToken);
            // A hidden branch raises the same exception, with the same arguments, as a missing
            // one, so callers cannot tell the two cases apart.
            if (allowed != null && !allowed.Contains(b.Id))
                throw new NotFoundException(nameof(BranoRel.Domain.Entities.MultiBranch.Branch), request.BranchId);
        }

        // Sites.Count relies on the Include above having loaded the collection.
        return new BranchDto(b.Id, b.CompanyId, b.BranchCode, b.BranchName, b.Address, b.City, b.State, b.Pincode,
            b.PhoneNumber, b.Email, b.Gstin, b.IsHeadquarters, b.IsActive, b.ActivationStatus,
            b.LastSyncAtUtc, b.SyncSchemaVersion, b.InstallationId, b.Sites.Count,
            b.EffectiveNumberSeries.Prefix, b.EffectiveNumberSeries.Suffix);
    }
}
