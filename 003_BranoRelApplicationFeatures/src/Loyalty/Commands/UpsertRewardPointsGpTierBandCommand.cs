/*
 * Defines a request for one gross-profit tier band of a stock item group, with an optional Id. Its
 * validator requires the company and group ids and bounds the band's values.
 */
using BranoRel.Domain.Entities.Loyalty;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Loyalty.Common;
using BranoRel.Application.Features.Loyalty.Dtos;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.Loyalty.Commands;

public record UpsertRewardPointsGpTierBandCommand(
    Guid CompanyId,
    Guid? Id,
    Guid StockItemGroupId,
    decimal MinGpPercent,
    decimal PointsPerThousandRupees) : IRequest<RewardPointsGpTierBandDto>, ICompanyScopedRequest;

public class UpsertRewardPointsGpTierBandCommandValidator : AbstractValidator<UpsertRewardPointsGpTierBandCommand>
{
    public UpsertRewardPointsGpTierBandCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.StockItemGroupId).NotEmpty();
        // Both ends are included, so 0 and 100 pass but 100.01 fails.
        RuleFor(x => x.MinGpPercent).InclusiveBetween(0m, 100m);
        RuleFor(x => x.PointsPerThousandRupees).GreaterThanOrEqualTo(0);
    }
}
