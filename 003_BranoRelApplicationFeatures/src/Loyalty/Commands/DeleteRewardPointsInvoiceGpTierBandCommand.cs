/*
 * A MediatR handler deletes one invoice GP tier band. It finds the band by its Id and CompanyId
 * together, so a band that belongs to another company counts as not found and raises
 * NotFoundException instead of being removed.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Loyalty;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Loyalty.Commands;

/// <summary>Removes a single tier row.</summary>
public record DeleteRewardPointsInvoiceGpTierBandCommand(Guid CompanyId, Guid Id) : IRequest<Unit>, ICompanyScopedRequest;

public class DeleteRewardPointsInvoiceGpTierBandCommandHandler
    : IRequestHandler<DeleteRewardPointsInvoiceGpTierBandCommand, Unit>
{
    private readonly IApplicationDbContext _db;
    public DeleteRewardPointsInvoiceGpTierBandCommandHandler(IApplicationDbContext db) { _db = db; }

    public async Task<Unit> Handle(DeleteRewardPointsInvoiceGpTierBandCommand request, CancellationToken ct)
    {
        // The CompanyId filter means an Id from another company matches nothing, so the handler
        // throws before Remove is ever called.
        var entity = await _db.RewardPointsInvoiceGpTierBands
            .FirstOrDefaultAsync(b => b.Id == request.Id && b.CompanyId == request.CompanyId, ct)
            ?? throw new NotFoundException("RewardPointsInvoiceGpTierBand", request.Id);

        _db.RewardPointsInvoiceGpTierBands.Remove(entity);
        // Remove only marks the tracked entity; the row is deleted when SaveChangesAsync runs.
        await _db.SaveChangesAsync(ct);
        return Unit.Value;
    }
}
