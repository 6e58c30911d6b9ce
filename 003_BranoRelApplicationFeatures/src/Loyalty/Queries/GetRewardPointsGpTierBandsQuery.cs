/*
 * Loads one company's GP tier bands, each tied to a stock item group, as read-only DTOs that carry
 * the group's name. The list is grouped by that name, and within each group the bands run from the
 * highest MinGpPercent down.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Loyalty.Dtos;

namespace BranoRel.Application.Features.Loyalty.Queries;

public record GetRewardPointsGpTierBandsQuery(Guid CompanyId) : IRequest<IReadOnlyList<RewardPointsGpTierBandDto>>, ICompanyScopedRequest;

public class GetRewardPointsGpTierBandsQueryHandler : IRequestHandler<GetRewardPointsGpTierBandsQuery, IReadOnlyList<RewardPointsGpTierBandDto>>
{
    private readonly IApplicationDbContext _db;

    public GetRewardPointsGpTierBandsQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<IReadOnlyList<RewardPointsGpTierBandDto>> Handle(GetRewardPointsGpTierBandsQuery request, CancellationToken ct)
    {
        // Rows are only projected into DTOs, so no tracking is needed. For example, group A bands
        // at 30 and 15 and a group B band at 20 come back as A 30, A 15, B 20. A company with no
        // bands gets an empty list.
        return await _db.RewardPointsGpTierBands
            .AsNoTracking()
            .Include(b => b.StockItemGroup)
            .Where(b => b.CompanyId == request.CompanyId)
            .OrderBy(b => b.StockItemGroup.Name)
            .ThenByDescending(b => b.MinGpPercent)
            .Select(b => new RewardPointsGpTierBandDto(
                b.Id,
                b.StockItemGroupId,
                b.StockItemGroup.Name,
                b.MinGpPercent,
                b.PointsPerThousandRupees))
            .ToListAsync(ct);
    }
}
