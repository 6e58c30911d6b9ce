using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.DealerLocations;

/// <summary>
/// Removes a dealer's GPS pin (drops the dealer back into "not located").
/// Tenant-scoped: rows of another company look identical to missing ones.
/// </summary>
public record ClearDealerGpsCommand(
    Guid CompanyId,
    Guid LedgerId) : IRequest<Unit>, ICompanyScopedRequest;

public class ClearDealerGpsCommandHandler : IRequestHandler<ClearDealerGpsCommand, Unit>
{
    private readonly IApplicationDbContext _db;

    public ClearDealerGpsCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<Unit> Handle(ClearDealerGpsCommand request, CancellationToken ct)
    {
        // Same company filter as the update path: a dealer of another company surfaces as not
        // found.
        Ledger ledger = await _db.Ledgers.FirstOrDefaultAsync(
            l => l.Id == request.LedgerId && l.CompanyId == request.CompanyId, ct)
            ?? throw new NotFoundException(nameof(Ledger), request.LedgerId);

        // Clearing an already cleared pin still goes through and saves, so a repeated call
        // succeeds.
        ledger.ClearLocation();

        await _db.SaveChangesAsync(ct);
        return Unit.Value;
    }
}
