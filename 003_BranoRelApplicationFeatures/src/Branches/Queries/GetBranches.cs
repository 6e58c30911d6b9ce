/*
 * Lists a company's branches, ordered by code and loaded with their sites. It drops those the
 * current user may not see and maps each remaining branch to a BranchDto.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Policy;
using BranoRel.Application.Features.Branches.Dtos;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Branches.Queries;

public record GetBranchesQuery(Guid CompanyId) : IRequest<IReadOnlyList<BranchDto>>, ICompanyScopedRequest;

public class GetBranchesQueryHandler : IRequestHandler<GetBranchesQuery, IReadOnlyList<BranchDto>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService? _user;

    public GetBranchesQueryHandler(IApplicationDbContext db, ICurrentUserService? user = null)
    {
        _db = db;
        _user = user;
    }

    public async Task<IReadOnlyList<BranchDto>> Handle(GetBranchesQuery request, CancellationToken cancellationToken)
    {
        // All of the company's branches are loaded first, and any visibility filter is applied
        // afterwards in memory. The Include is needed for Sites.Count in the mapping below.
        var branches = await _db.Branches
            .Where(b => b.CompanyId == request.CompanyId)
            .Include(b => b.Sites)
            .OrderBy(b => b.BranchCode)
            .ToListAsync(cancellationToken);

        // Restrict the list to the branches the current user may see. `null` => unrestricted.
        if (_user != null)
        {
            var allowed = await BranchScope.AllowedAsync(_db, _user, request.CompanyId, cancellationToken);
            // Where keeps the BranchCode order. If B01, B02 and B03 are loaded and only B01 and
            // B03 are allowed, the result is B01, B03. An empty allowed set yields an empty list.
            if (allowed != null)
                branches = branches.Where(b => allowed.Contains(b.Id)).ToList();
        }

        // ToList materialises the result, so the returned IReadOnlyList is not a deferred query.
        return branches.Select(b => new BranchDto(
            b.Id, b.CompanyId, b.BranchCode, b.BranchName, b.Address, b.City, b.State, b.Pincode,
            b.PhoneNumber, b.Email, b.Gstin, b.IsHeadquarters, b.IsActive, b.ActivationStatus,
            b.LastSyncAtUtc, b.SyncSchemaVersion, b.InstallationId, b.Sites.Count,
            b.EffectiveNumberSeries.Prefix, b.EffectiveNumberSeries.Suffix)).ToList();
    }
}
