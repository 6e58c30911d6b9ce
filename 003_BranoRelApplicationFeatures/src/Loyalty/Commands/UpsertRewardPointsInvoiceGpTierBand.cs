/*
 * Defines the company-scoped command that creates a band when Id is null or edits one when it is
 * set, which maps a minimum invoice GP percent to points per thousand rupees, along with its input
 * rules.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Loyalty.Dtos;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.Loyalty.Commands;

public record UpsertRewardPointsInvoiceGpTierBandCommand(
    Guid CompanyId,
    Guid? Id,
    decimal MinGpPercent,
    decimal PointsPerThousandRupees) : IRequest<RewardPointsInvoiceGpTierBandDto>, ICompanyScopedRequest;

public class UpsertRewardPointsInvoiceGpTierBandCommandValidator : AbstractValidator<UpsertRewardPointsInvoiceGpTierBandCommand>
{
    public UpsertRewardPointsInvoiceGpTierBandCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        // Both bounds are inclusive, so 0 and 100 pass but 100.01 fails, and points may be zero
        // but not negative.
        RuleFor(x => x.MinGpPercent).InclusiveBetween(0m, 100m);
        RuleFor(x => x.PointsPerThousandRupees).GreaterThanOrEqualTo(0m);
    }
}
