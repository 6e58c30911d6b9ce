/*
 * Lists one company's redemption slabs, each as its id, minimum points and rupees per point. Rows
 * are read without change tracking and ordered by MinPoints from highest to lowest.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Loyalty.Dtos;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Loyalty.Queries;

/// <summary>
/// Returns the per-company list of tiered redemption rates, sorted
/// highest threshold first.
/// </summary>
public record GetRewardPointsRedemptionSlabsQuery(Guid CompanyId) : IRequest<IReadOnlyList<RewardPointsRedemptionSlabDto>>, ICompanyScopedRequest;

public class GetRewardPointsRedemptionSlabsQueryHandler : IRequestHandler<GetRewardPointsRedemptionSlabsQuery, IReadOnlyList<RewardPointsRedemptionSlabDto>>
{
    private readonly IApplicationDbContext _db;

    public GetRewardPointsRedemptionSlabsQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<IReadOnlyList<RewardPointsRedemptionSlabDto>> Handle(GetRewardPointsRedemptionSlabsQuery request, CancellationToken ct)
    {
        // With the highest threshold first, a caller taking the first slab a balance meets gets
        // the best slab it qualifies for. For example, with slabs at 1000 and 500 and a 700-point
        // balance, 1000 is skipped and 500 is chosen. No tie-breaker is given, so slabs with equal
        // MinPoints come back in whatever order the database picks.
        return await _db.RewardPointsRedemptionSlabs
            .AsNoTracking()
            .Where(s => s.CompanyId == request.CompanyId)
            .OrderByDescending(s => s.MinPoints)
            .Select(s => new RewardPointsRedemptionSlabDto(s.Id, s.MinPoints, s.RupeesPerPoint))
            .ToListAsync(ct);
    }
}
