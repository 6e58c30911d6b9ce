/*
 * Returns a company's loyalty settings by obtaining its settings row through
 * RewardPointsSettingsHelper.GetOrCreateAsync and copying that row's fields into a DTO.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Loyalty.Common;
using BranoRel.Application.Features.Loyalty.Dtos;
using MediatR;

namespace BranoRel.Application.Features.Loyalty.Queries;

public record GetRewardPointsSettingsQuery(Guid CompanyId) : IRequest<RewardPointsSettingDto>, ICompanyScopedRequest;

public class GetRewardPointsSettingsQueryHandler : IRequestHandler<GetRewardPointsSettingsQuery, RewardPointsSettingDto>
{
    private readonly IApplicationDbContext _db;

    public GetRewardPointsSettingsQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<RewardPointsSettingDto> Handle(GetRewardPointsSettingsQuery request, CancellationToken ct)
    {
        // A DTO is built from whatever row the helper returns, so this handler has no not-found
        // branch.
        var row = await RewardPointsSettingsHelper.GetOrCreateAsync(_db, request.CompanyId, ct);

        // The DTO constructor is positional, so argument order must match it. Swapping two
        // arguments of the same type would still compile but would put each value in the wrong
        // property.
        return new RewardPointsSettingDto(
            row.CompanyId,
            row.PointsPerRupee,
            row.RedemptionRupeesPerPoint,
            row.MinRedeemablePoints,
            row.IsEnabled,
            row.CalculationBasis,
            row.PointsPerRupeeOfGrossProfit,
            row.EligibleStockGroupId,
            row.EligibleAccountGroupId);
    }
}
