/*
 * Loads one company's invoice-level GP tier bands as read-only DTOs. Unlike the per-group bands,
 * these carry no stock item group, only a minimum GP percent and a points rate.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Loyalty.Dtos;

namespace BranoRel.Application.Features.Loyalty.Queries;

public record GetRewardPointsInvoiceGpTierBandsQuery(Guid CompanyId) : IRequest<IReadOnlyList<RewardPointsInvoiceGpTierBandDto>>, ICompanyScopedRequest;

public class GetRewardPointsInvoiceGpTierBandsQueryHandler : IRequestHandler<GetRewardPointsInvoiceGpTierBandsQuery, IReadOnlyList<RewardPointsInvoiceGpTierBandDto>>
{
    private readonly IApplicationDbContext _db;

    public GetRewardPointsInvoiceGpTierBandsQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<IReadOnlyList<RewardPointsInvoiceGpTierBandDto>> Handle(GetRewardPointsInvoiceGpTierBandsQuery request, CancellationToken ct)
    {
        // Sorting by MinGpPercent descending puts bands at 10, 25 and 40 in the order 40, 25, 10.
        // A company with no rows gets an empty list, not null.
        return await _db.RewardPointsInvoiceGpTierBands
            .AsNoTracking()
            .Where(b => b.CompanyId == request.CompanyId)
            .OrderByDescending(b => b.MinGpPercent)
            .Select(b => new RewardPointsInvoiceGpTierBandDto(
                b.Id,
                b.MinGpPercent,
                b.PointsPerThousandRupees))
            .ToListAsync(ct);
    }
}
