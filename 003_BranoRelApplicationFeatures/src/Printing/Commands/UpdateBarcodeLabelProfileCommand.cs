/*
 * Renames and reconfigures one barcode label profile belonging to a company. The validator
 * requires both ids to be non-default Guids, a name of at most 200 characters and a non-empty
 * configuration string. The handler loads the profile by both ids, applies the change through the
 * entity's Update method, saves it and maps the saved entity to a DTO.
 */
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Printing.Dtos;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Features.Printing.Commands;

public record UpdateBarcodeLabelProfileCommand(
    Guid CompanyId, Guid ProfileId, string Name, string ConfigJson)
    : IRequest<BarcodeLabelProfileDto>, ICompanyScopedRequest;

public class UpdateBarcodeLabelProfileCommandValidator : AbstractValidator<UpdateBarcodeLabelProfileCommand>
{
    public UpdateBarcodeLabelProfileCommandValidator()
    {
        // NotEmpty on a Guid rejects the default Guid, so an unset id fails validation here.
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.ProfileId).NotEmpty();
        RuleFor(x => x.Name).NotEmpty().MaximumLength(200);
        RuleFor(x => x.ConfigJson).NotEmpty();
    }
}

public class UpdateBarcodeLabelProfileCommandHandler : IRequestHandler<UpdateBarcodeLabelProfileCommand, BarcodeLabelProfileDto>
{
    private readonly IApplicationDbContext _db;
    public UpdateBarcodeLabelProfileCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<BarcodeLabelProfileDto> Handle(UpdateBarcodeLabelProfileCommand request, CancellationToken ct)
    {
        // Matching CompanyId as well as Id means a profile id owned by another company produces
        // NotFoundException instead of being edited.
        var profile = await _db.BarcodeLabelProfiles
            .FirstOrDefaultAsync(p => p.Id == request.ProfileId && p.CompanyId == request.CompanyId, ct)
            ?? throw new NotFoundException("BarcodeLabelProfile", request.ProfileId);

        profile.Update(request.Name, request.ConfigJson);
        await _db.SaveChangesAsync(ct);

        // The DTO is built after saving, so it shows the persisted state. That includes IsDefault,
        // which the request has no value for.
        return new BarcodeLabelProfileDto(profile.Id, profile.CompanyId, profile.Name, profile.ConfigJson, profile.IsDefault);
    }
}
