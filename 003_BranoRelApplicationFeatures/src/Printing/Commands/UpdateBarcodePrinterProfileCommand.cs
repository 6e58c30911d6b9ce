/*
 * Renames and reconfigures one barcode printer profile within a company, by the same steps as the
 * label-profile update. The validator requires non-default company and profile ids, a name of at
 * most 200 characters and non-empty ConfigJson. The handler fetches the profile scoped to the
 * company, passes the new values to the entity's Update, commits with SaveChangesAsync and returns
 * a DTO copied from the entity.
 */
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Printing.Dtos;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Features.Printing.Commands;

public record UpdateBarcodePrinterProfileCommand(
    Guid CompanyId, Guid ProfileId, string Name, string ConfigJson)
    : IRequest<BarcodePrinterProfileDto>, ICompanyScopedRequest;

public class UpdateBarcodePrinterProfileCommandValidator : AbstractValidator<UpdateBarcodePrinterProfileCommand>
{
    public UpdateBarcodePrinterProfileCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.ProfileId).NotEmpty();
        RuleFor(x => x.Name).NotEmpty().MaximumLength(200);
        RuleFor(x => x.ConfigJson).NotEmpty();
    }
}

public class UpdateBarcodePrinterProfileCommandHandler
    : IRequestHandler<UpdateBarcodePrinterProfileCommand, BarcodePrinterProfileDto>
{
    private readonly IApplicationDbContext _db;
    public UpdateBarcodePrinterProfileCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<BarcodePrinterProfileDto> Handle(UpdateBarcodePrinterProfileCommand request, CancellationToken ct)
    {
        // Both ids must match. An existing profile under a different company is reported as not
        // found, the same as a missing one.
        var profile = await _db.BarcodePrinterProfiles
            .FirstOrDefaultAsync(p => p.Id == request.ProfileId && p.CompanyId == request.CompanyId, ct)
            ?? throw new NotFoundException("BarcodePrinterProfile", request.ProfileId);

        // Update changes only the tracked entity, and nothing reaches the database until the save
        // on the next line.
        profile.Update(request.Name, request.ConfigJson);
        await _db.SaveChangesAsync(ct);

        // IsDefault is copied from the entity because the command carries no value for it.
        return new BarcodePrinterProfileDto(profile.Id, profile.CompanyId, profile.Name, profile.ConfigJson, profile.IsDefault);
    }
}
