/*
 * Defines the command, its validation and a handler that sets a points-per-rupee rate for a
 * company's price list. The validator requires non-empty ids and a rate of zero or more. The
 * handler checks that the price list belongs to the company, updates the matching rate row or adds
 * one, saves, and returns the rate together with the price list's name.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Loyalty.Dtos;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Entities.Loyalty;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Loyalty.Commands;

public record UpsertRewardPointsPriceListRateCommand(Guid CompanyId, Guid PriceListId, decimal PointsPerRupee)
    : IRequest<RewardPointsPriceListRateDto>, ICompanyScopedRequest;

public class UpsertRewardPointsPriceListRateCommandValidator : AbstractValidator<UpsertRewardPointsPriceListRateCommand>
{
    public UpsertRewardPointsPriceListRateCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.PriceListId).NotEmpty();
        RuleFor(x => x.PointsPerRupee).GreaterThanOrEqualTo(0);
    }
}

public class UpsertRewardPointsPriceListRateCommandHandler : IRequestHandler<UpsertRewardPointsPriceListRateCommand, RewardPointsPriceListRateDto>
{
    private readonly IApplicationDbContext _db;
    public UpsertRewardPointsPriceListRateCommandHandler(IApplicationDbContext db) { _db = db; }

    public async Task<RewardPointsPriceListRateDto> Handle(UpsertRewardPointsPriceListRateCommand request, CancellationToken ct)
    {
        // The price list is loaded first so an unknown or foreign id fails before any rate is
        // touched, and its Name is reused in the returned DTO.
        var priceList = await _db.PriceLists
            .FirstOrDefaultAsync(p => p.Id == request.PriceListId && p.CompanyId == request.CompanyId, ct)
            ?? throw new NotFoundException(nameof(PriceList), request.PriceListId);

        // The lookup is by the company and price list pair, so repeating a call with the same pair
        // updates the first match instead of adding another row.
        var existing = await _db.RewardPointsPriceListRates
            .FirstOrDefaultAsync(r => r.CompanyId == request.CompanyId && r.PriceListId == request.PriceListId, ct);

        if (existing != null) existing.Update(request.PointsPerRupee);
        else
        {
            existing = new RewardPointsPriceListRate(request.CompanyId, request.PriceListId, request.PointsPerRupee);
            _db.RewardPointsPriceListRates.Add(existing);
        }
        await _db.SaveChangesAsync(ct);
        return new RewardPointsPriceListRateDto(existing.Id, existing.PriceListId, priceList.Name, existing.PointsPerRupee);
    }
}
