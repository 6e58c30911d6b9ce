/*
 * Creates a barcode label profile for one company. The validator sets rules on the request, and
 * the handler builds the entity from the request, saves it and returns a DTO read back from that
 * entity.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation;
using MediatR;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Printing.Dtos;
using BranoRel.Domain.Entities.Printing;

namespace BranoRel.Application.Features.Printing.Commands;

public record CreateBarcodeLabelProfileCommand(Guid CompanyId, string Name, string ConfigJson) : IRequest<BarcodeLabelProfileDto>, ICompanyScopedRequest;

public class CreateBarcodeLabelProfileCommandValidator : AbstractValidator<CreateBarcodeLabelProfileCommand>
{
    public CreateBarcodeLabelProfileCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        // ConfigJson is only checked for being non-empty. It is never parsed as JSON here.
        RuleFor(x => x.Name).NotEmpty().MaximumLength(200);
        RuleFor(x => x.ConfigJson).NotEmpty();
    }
}

public class CreateBarcodeLabelProfileCommandHandler : IRequestHandler<CreateBarcodeLabelProfileCommand, BarcodeLabelProfileDto>
{
    private readonly IApplicationDbContext _db;
    public CreateBarcodeLabelProfileCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<BarcodeLabelProfileDto> Handle(CreateBarcodeLabelProfileCommand request, CancellationToken ct)
    {
        var profile = new BarcodeLabelProfile(request.CompanyId, request.Name, request.ConfigJson);
        _db.BarcodeLabelProfiles.Add(profile);
        await _db.SaveChangesAsync(ct);
        // Every field is taken from the saved entity, not from the request. The command has no
        // input for IsDefault, so it comes from the entity.
        return new BarcodeLabelProfileDto(profile.Id, profile.CompanyId, profile.Name, profile.ConfigJson, profile.IsDefault);
    }
}
