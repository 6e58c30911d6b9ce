using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Printing;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Printing.Commands;

/// <summary>Makes one barcode printer profile the company's default (or clears the flag). At most one profile per company can be the default, so making a new one the default clears the flag on the current default. Idempotent — fine to call again with the same profile id.</summary>
public record SetDefaultBarcodePrinterProfileCommand(Guid CompanyId, Guid ProfileId, bool IsDefault) : IRequest<Unit>, ICompanyScopedRequest;

public class SetDefaultBarcodePrinterProfileCommandHandler : IRequestHandler<SetDefaultBarcodePrinterProfileCommand, Unit>
{
    private readonly IApplicationDbContext _db;
    public SetDefaultBarcodePrinterProfileCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<Unit> Handle(SetDefaultBarcodePrinterProfileCommand request, CancellationToken ct)
    {
        // The lookup filters on both id and company, so a printer profile of another company is
        // reported as not found.
        var target = await _db.BarcodePrinterProfiles.FirstOrDefaultAsync(p => p.Id == request.ProfileId && p.CompanyId == request.CompanyId, ct)
            ?? throw new NotFoundException(nameof(BarcodePrinterProfile), request.ProfileId);

        if (request.IsDefault)
        {
            // Only needed when setting the flag; clearing it leaves the other profiles alone and
            // may leave the company with no default.
            var rest = await _db.BarcodePrinterProfiles.Where(p => p.CompanyId == request.CompanyId && p.Id != request.ProfileId && p.IsDefault).ToListAsync(ct);
            foreach (var p in rest) p.SetDefault(false);
        }
        // One save covers the cleared profiles and the target, so both changes are written
        // together.
        target.SetDefault(request.IsDefault);
        await _db.SaveChangesAsync(ct);
        return Unit.Value;
    }
}
