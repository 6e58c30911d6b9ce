/*
 * Reads all offers of one company for the back-office list, without change tracking, and projects
 * each row into an OfferDto inside the query so only those columns are loaded. The company id
 * comes from the request, and the list is fetched in a single round trip.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Loyalty.Dtos;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Loyalty.Queries;

/// <summary>
/// ERP / back-office offer list for a tenant company. Active offers first, then title.
/// </summary>
public record GetOffersQuery(Guid CompanyId) : IRequest<IReadOnlyList<OfferDto>>, ICompanyScopedRequest;

public class GetOffersQueryHandler : IRequestHandler<GetOffersQuery, IReadOnlyList<OfferDto>>
{
    private readonly IApplicationDbContext _db;

    public GetOffersQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<IReadOnlyList<OfferDto>> Handle(GetOffersQuery request, CancellationToken ct)
    {
        // Sorting the boolean descending puts true before false: an inactive offer titled "A" and
        // an active one titled "B" come back as B, then A.
        return await _db.Offers
            .AsNoTracking()
            .Where(o => o.CompanyId == request.CompanyId)
            .OrderByDescending(o => o.IsActive)
            .ThenBy(o => o.Title)
            .Select(o => new OfferDto(
                o.Id,
                o.CompanyId,
                o.Title,
                o.Description,
                o.DiscountType,
                o.DiscountValue,
                o.MiselvaVanmount,
                o.ValidFrom,
                o.ValidTo,
                o.IsActive))
            .ToListAsync(ct);
    }
}
