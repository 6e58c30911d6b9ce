/*
 * Deletes one barcode printer profile scoped to a company. The handler finds it by profile id and
 * company id and throws NotFoundException if it is absent. Otherwise it removes the profile and
 * saves.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Printing.Commands;

/// <summary>
/// Delete a barcode printer profile.
/// </summary>
public record DeleteBarcodePrinterProfileCommand(
    Guid CompanyId,
    Guid ProfileId
) : IRequest<Unit>, ICompanyScopedRequest;

#region Handler
public class DeleteBarcodePrinterProfileCommandHandler : IRequestHandler<DeleteBarcodePrinterProfileCommand, Unit>
{
    private readonly IApplicationDbContext _db;
    public DeleteBarcodePrinterProfileCommandHandler(IApplicationDbContext db) { _db = db; }

    public async Task<Unit> Handle(DeleteBarcodePrinterProfileCommand request, CancellationToken ct)
    {
        // Both ids must match, so a profile id paired with the wrong company reaches the throw
        // instead of being deleted.
        var entity = await _db.BarcodePrinterProfiles
            .FirstOrDefaultAsync(p => p.Id == request.ProfileId && p.CompanyId == request.CompanyId, ct)
            ?? throw new NotFoundException(nameof(BranoRel.Domain.Entities.Printing.BarcodePrinterProfile), request.ProfileId);

        // Remove only marks the entity for deletion; the delete is sent to the database by the
        // SaveChangesAsync call below.
        _db.BarcodePrinterProfiles.Remove(entity);
        await _db.SaveChangesAsync(ct);
        return Unit.Value;
    }
}
#endregion
