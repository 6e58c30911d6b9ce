/*
 * Removes one offer belonging to the given company, throwing NotFoundException when no offer
 * matches both the offer id and the company.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Loyalty.Commands;

public record DeleteOfferCommand(Guid CompanyId, Guid OfferId) : IRequest<Unit>, ICompanyScopedRequest;

public class DeleteOfferCommandHandler : IRequestHandler<DeleteOfferCommand, Unit>
{
    private readonly IApplicationDbContext _db;
    public DeleteOfferCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<Unit> Handle(DeleteOfferCommand request, CancellationToken ct)
    {
        // Filtering on CompanyId as well means an offer id from another company reports not found
        // instead of being deleted.
        var offer = await _db.Offers.FirstOrDefaultAsync(
                o => o.Id == request.OfferId && o.CompanyId == request.CompanyId, ct)
            ?? throw new NotFoundException(nameof(Domain.Entities.Loyalty.Offer), request.OfferId);

        _db.Offers.Remove(offer);
        await _db.SaveChangesAsync(ct);
        return Unit.Value;
    }
}
