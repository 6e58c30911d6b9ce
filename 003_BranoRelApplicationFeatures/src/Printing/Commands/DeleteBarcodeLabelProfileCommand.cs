/*
 * Deletes one barcode label profile that belongs to the given company. The handler looks the
 * profile up by id and company together and throws NotFoundException when nothing matches.
 * Otherwise it removes the profile and saves.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Printing.Commands;

/// <summary>
/// Delete a barcode label profile.
/// </summary>
public record DeleteBarcodeLabelProfileCommand(
    Guid CompanyId,
    Guid ProfileId
) : IRequest<Unit>, ICompanyScopedRequest;

#region Handler
public class DeleteBarcodeLabelProfileCommandHandler : IRequestHandler<DeleteBarcodeLabelProfileCommand, Unit>
{
    private readonly IApplicationDbContext _db;
    public DeleteBarcodeLabelProfileCommandHandler(IApplicationDbContext db) { _db = db; }

    public async Task<Unit> Handle(DeleteBarcodeLabelProfileCommand request, CancellationToken ct)
    {
        // Matching on CompanyId as well as Id means a profile owned by another company is reported
        // as not found rather than deleted.
        var entity = await _db.BarcodeLabelProfiles
            .FirstOrDefaultAsync(p => p.Id == request.ProfileId && p.CompanyId == request.CompanyId, ct)
            ?? throw new NotFoundException(nameof(BranoRel.Domain.Entities.Printing.BarcodeLabelProfile), request.ProfileId);

        _db.BarcodeLabelProfiles.Remove(entity);
        await _db.SaveChangesAsync(ct);
        return Unit.Value;
    }
}
#endregion
