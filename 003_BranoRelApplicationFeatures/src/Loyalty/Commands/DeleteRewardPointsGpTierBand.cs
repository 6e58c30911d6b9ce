/*
 * Removes one reward-points GP tier band belonging to the given company, throwing
 * NotFoundException when no band matches both the band id and the company, and returning Unit once
 * the removal is saved.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Loyalty.Commands;

public record DeleteRewardPointsGpTierBandCommand(
    Guid CompanyId,
    Guid Id) : IRequest<Unit>, ICompanyScopedRequest;

public class DeleteRewardPointsGpTierBandCommandHandler : IRequestHandler<DeleteRewardPointsGpTierBandCommand, Unit>
{
    private readonly IApplicationDbContext _db;

    public DeleteRewardPointsGpTierBandCommandHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<Unit> Handle(DeleteRewardPointsGpTierBandCommand request, CancellationToken ct)
    {
        // Matching on CompanyId as well means a band id from another company reports not found
        // instead of being removed.
        var band = await _db.RewardPointsGpTierBands
            .FirstOrDefaultAsync(b => b.Id == request.Id && b.CompanyId == request.CompanyId, ct)
            ?? throw new NotFoundException(nameof(Domain.Entities.Loyalty.RewardPointsGpTierBand), request.Id);

        _db.RewardPointsGpTierBands.Remove(band);
        await _db.SaveChangesAsync(ct);
        return Unit.Value;
    }
}
