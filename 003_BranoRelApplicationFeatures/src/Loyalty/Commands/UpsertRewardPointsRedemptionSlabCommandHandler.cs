/*
 * Creates or updates one reward-points redemption slab for a company, where a slab pairs a minimum
 * points threshold with a rupees-per-point rate. The validator rejects an empty company and
 * negative values before the handler runs. The handler then checks that no other slab in the same
 * company uses the requested threshold, loads the company's slab for an update or adds a new one,
 * saves, and returns the stored values as a DTO.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Loyalty.Dtos;
using BranoRel.Domain.Entities.Loyalty;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Loyalty.Commands;

public class UpsertRewardPointsRedemptionSlabCommandValidator : AbstractValidator<UpsertRewardPointsRedemptionSlabCommand>
{
    public UpsertRewardPointsRedemptionSlabCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        // Zero is allowed, so a slab can start at 0 points.
        RuleFor(x => x.MinPoints).GreaterThanOrEqualTo(0);
        RuleFor(x => x.RupeesPerPoint).GreaterThanOrEqualTo(0);
    }
}

public class UpsertRewardPointsRedemptionSlabCommandHandler : IRequestHandler<UpsertRewardPointsRedemptionSlabCommand, RewardPointsRedemptionSlabDto>
{
    private readonly IApplicationDbContext _db;
    public UpsertRewardPointsRedemptionSlabCommandHandler(IApplicationDbContext db) { _db = db; }

    public async Task<RewardPointsRedemptionSlabDto> Handle(UpsertRewardPointsRedemptionSlabCommand request, CancellationToken ct)
    {
        // Reject a duplicate MIN_POINTS within the company — another slab may already own that threshold.
        var clash = await _db.RewardPointsRedemptionSlabs
            .AnyAsync(s => s.CompanyId == request.CompanyId && s.MinPoints == request.MinPoints && (request.Id == null || s.Id != request.Id.Value), ct);
        // On an update the slab's own row is excluded, so resaving slab 7 at unchanged 500 points
        // does not clash with itself.
        if (clash) throw new FluentValidation.ValidationException($"A redemption slab at {request.MinPoints} points already exists.");

        RewardPointsRedemptionSlab slab;
        if (request.Id.HasValue)
        {
            // Matching CompanyId too means an Id owned by another company raises
            // NotFoundException.
            slab = await _db.RewardPointsRedemptionSlabs.FirstOrDefaultAsync(s => s.Id == request.Id.Value && s.CompanyId == request.CompanyId, ct)
                ?? throw new NotFoundException(nameof(RewardPointsRedemptionSlab), request.Id.Value);
            slab.Update(request.MinPoints, request.RupeesPerPoint);
        }
        else
        {
            slab = new RewardPointsRedemptionSlab(request.CompanyId, request.MinPoints, request.RupeesPerPoint);
            _db.RewardPointsRedemptionSlabs.Add(slab);
        }
        // Both branches share this one save, and the DTO below is read from the entity only after
        // it.
        await _db.SaveChangesAsync(ct);

        return new RewardPointsRedemptionSlabDto(slab.Id, slab.MinPoints, slab.RupeesPerPoint);
    }
}
