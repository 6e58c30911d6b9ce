using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Printing;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Printing.Commands;

/// <summary>Makes one barcode label profile the company's default (or clears the flag). At most one profile per company can be the default, so making a new one the default clears the flag on the current default. Idempotent — fine to call again with the same profile id.</summary>
public record SetDefaultBarcodeLabelProfileCommand(Guid CompanyId, Guid ProfileId, bool IsDefault) : IRequest<Unit>, ICompanyScopedRequest;

public class SetDefaultBarcodeLabelProfileCommandHandler : IRequestHandler<SetDefaultBarcodeLabelProfileCommand, Unit>
{
    private readonly IApplicationDbContext _db;
    public SetDefaultBarcodeLabelProfileCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<Unit> Handle(SetDefaultBarcodeLabelProfileCommand request, CancellationToken ct)
    {
        // The lookup filters on both id and company, so a profile id from another company is
        // reported as not found rather than changed.
        var target = await _db.BarcodeLabelProfiles.FirstOrDefaultAsync(p => p.Id == request.ProfileId && p.CompanyId == request.CompanyId, ct)
            ?? throw new NotFoundException(nameof(BarcodeLabelProfile), request.ProfileId);

        if (request.IsDefault)
        {
            // Only needed when setting the flag; clearing it cannot leave two defaults, so the
            // other profiles stay untouched.
            var rest = await _db.BarcodeLabelProfiles.Where(p => p.CompanyId == request.CompanyId && p.Id != request.ProfileId && p.IsDefault).ToListAsync(ct);
            foreach (var p in rest) p.SetDefault(false);
        }
        // Runs after the others are cleared so one save writes both changes together; with
        // IsDefault false the company can end up with no default.
        target.SetDefault(request.IsDefault);
        await _db.SaveChangesAsync(ct);
        return Unit.Value;
    }
}
