using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Inventory;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Shared.Exceptions;
namespace BranoRel.Application.Features.Inventory.GstRates;
/// <summary>
/// Deletes a slab that no stock item uses. If any stock item of the company carries the slab's rate, the handler
/// refuses and the slab should be marked inactive instead. The slab must belong to the given company.
/// </summary>
public sealed record DeleteGstTaxRateCommand(Guid CompanyId, Guid GstTaxRateId) : IRequest, ICompanyScopedRequest;
public sealed class DeleteGstTaxRateCommandHandler : IRequestHandler<DeleteGstTaxRateCommand>
{
    private readonly IApplicationDbContext _db;

    public DeleteGstTaxRateCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task Handle(DeleteGstTaxRateCommand request, CancellationToken ct)
    {
        // The company filter means a slab id from another company reports not found rather than
        // being deleted.
        var entity = await _db.GstTaxRates
            .FirstOrDefaultAsync(r => r.Id == request.GstTaxRateId && r.CompanyId == request.CompanyId, ct)
            ?? throw new NotFoundException(nameof(GstTaxRate), request.GstTaxRateId);

        // Usage is matched by rate value, not by slab id, so any item at the same percentage
        // blocks the delete, even one set through another slab with that rate.
        var usedBy = await _db.StockItems.CountAsync(
            s => s.CompanyId == request.CompanyId && s.GstRatePercent == entity.RatePercent, ct);
        if (usedBy > 0)
        {
            throw new ConflictException(
                $"{usedBy} stock item(s) have {entity.RatePercent:0.##}%, so it cannot be deleted. " +
                $"Mark it inactive to stop offering it for new items.");
        }

        // Reached only when the count is zero; removal is saved in the same call.
        _db.GstTaxRates.Remove(entity);
        await _db.SaveChangesAsync(ct);
    }
}
