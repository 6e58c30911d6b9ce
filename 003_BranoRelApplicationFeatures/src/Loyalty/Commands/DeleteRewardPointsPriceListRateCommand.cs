/*
 * A MediatR handler deletes the reward-points rate stored for one price list in one company. It
 * finds the rate by the (CompanyId, PriceListId) pair rather than by a row Id.
 */
using BranoRel.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Loyalty.Commands;

/// <summary>
/// Deletes the rate-set keyed by (CompanyId, PriceListId). Returns
/// <c>false</c> if no such rate existed instead of throwing.
/// </summary>
public record DeleteRewardPointsPriceListRateCommand(Guid CompanyId, Guid PriceListId)
    : IRequest<bool>, ICompanyScopedRequest;

public class DeleteRewardPointsPriceListRateCommandHandler
    : IRequestHandler<DeleteRewardPointsPriceListRateCommand, bool>
{
    private readonly IApplicationDbContext _db;
    public DeleteRewardPointsPriceListRateCommandHandler(IApplicationDbContext db) { _db = db; }

    public async Task<bool> Handle(DeleteRewardPointsPriceListRateCommand request, CancellationToken ct)
    {
        // Only the first row that matches both keys is loaded, and only that row is removed.
        var entity = await _db.RewardPointsPriceListRates.FirstOrDefaultAsync(
            r => r.CompanyId == request.CompanyId && r.PriceListId == request.PriceListId, ct);
        if (entity is null) return false;

        _db.RewardPointsPriceListRates.Remove(entity);
        await _db.SaveChangesAsync(ct);
        // True is returned only after SaveChangesAsync completes, so a failed save shows up as an
        // exception, not as false.
        return true;
    }
}
