using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.DealerLocations;

/// <summary>
/// Remove a dispatch location by soft-deleting it: the row is flagged as
/// deleted and stamped with the time, never physically removed.
/// </summary>
public record DeleteDispatchLocationCommand(Guid CompanyId, Guid LocationId)
    : IRequest<Unit>, ICompanyScopedRequest;

/// <summary>
/// Handles the delete; a location is only found when both its id and its company match, so another
/// company's id reports not found rather than touching its row.
/// </summary>
public class DeleteDispatchLocationCommandHandler
    : IRequestHandler<DeleteDispatchLocationCommand, Unit>
{
    private readonly IApplicationDbContext _db;

    public DeleteDispatchLocationCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<Unit> Handle(DeleteDispatchLocationCommand request, CancellationToken ct)
    {
        var location = await _db.DispatchLocations
            .FirstOrDefaultAsync(
                l => l.Id == request.LocationId && l.CompanyId == request.CompanyId, ct)
            ?? throw new NotFoundException(nameof(DispatchLocation), request.LocationId);

        // Soft-delete, never a hard delete: the row stays in the table.
        location.IsDeleted = true;
        // The deletion time is taken in UTC, and a repeat delete only moves this stamp forward.
        location.DeletedAtUtc = DateTimeOffset.UtcNow;
        await _db.SaveChangesAsync(ct);
        return Unit.Value;
    }
}
