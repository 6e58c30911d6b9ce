/*
 * A MediatR handler deletes one redemption slab, matched on Id and CompanyId together, and throws
 * NotFoundException when that company has no slab with the Id. It loads, removes and then saves,
 * in that order.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Loyalty;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Loyalty.Commands;

public record DeleteRewardPointsRedemptionSlabCommand(Guid CompanyId, Guid Id) : IRequest<Unit>, ICompanyScopedRequest;

public class DeleteRewardPointsRedemptionSlabCommandHandler
    : IRequestHandler<DeleteRewardPointsRedemptionSlabCommand, Unit>
{
    private readonly IApplicationDbContext _db;
    public DeleteRewardPointsRedemptionSlabCommandHandler(IApplicationDbContext db) { _db = db; }

    public async Task<Unit> Handle(DeleteRewardPointsRedemptionSlabCommand request, CancellationToken ct)
    {
        var entity = await _db.RewardPointsRedemptionSlabs
            .FirstOrDefaultAsync(s => s.Id == request.Id && s.CompanyId == request.CompanyId, ct)
            ?? throw new NotFoundException("RewardPointsRedemptionSlab", request.Id);

        _db.RewardPointsRedemptionSlabs.Remove(entity);
        await _db.SaveChangesAsync(ct);
        // Unit.Value is MediatR's empty result, returned once the delete has been saved.
        return Unit.Value;
    }
}
