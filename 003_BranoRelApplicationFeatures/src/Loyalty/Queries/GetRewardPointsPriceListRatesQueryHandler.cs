/*
 * Reads one company's price-list point rates without change tracking, ordered by price list name,
 * and projects each row into a DTO that carries the price list's name next to its id and rate.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Loyalty.Dtos;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Loyalty.Queries;

/// <summary>
/// Returns the per-company list of price-list-specific point rates,
/// sorted alphabetically by price list name.
/// </summary>
public class GetRewardPointsPriceListRatesQueryHandler : IRequestHandler<GetRewardPointsPriceListRatesQuery, IReadOnlyList<RewardPointsPriceListRateDto>>
{
    private readonly IApplicationDbContext _db;

    public GetRewardPointsPriceListRatesQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<IReadOnlyList<RewardPointsPriceListRateDto>> Handle(GetRewardPointsPriceListRatesQuery request, CancellationToken ct)
    {
        // Because the projection reads PriceList.Name inside the query, the name comes from the
        // same database round trip. A company with no rates gets an empty list, not null.
        return await _db.RewardPointsPriceListRates
            .AsNoTracking()
            .Include(r => r.PriceList)
            .Where(r => r.CompanyId == request.CompanyId)
            .OrderBy(r => r.PriceList.Name)
            .Select(r => new RewardPointsPriceListRateDto(
                r.Id, r.PriceListId, r.PriceList.Name, r.PointsPerRupee))
            .ToListAsync(ct);
    }
}
