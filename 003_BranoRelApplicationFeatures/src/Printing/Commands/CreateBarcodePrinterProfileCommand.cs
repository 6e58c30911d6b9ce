/*
 * Creates a barcode printer profile for a company and returns it as a DTO. The validator sets the
 * input rules on the command. The handler builds the domain entity from the request's company,
 * name and config string, adds it to the context and saves, then maps the entity back.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Printing.Dtos;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.Printing.Commands;

/// <summary>
/// Create a barcode printer configuration profile.
/// </summary>
public record CreateBarcodePrinterProfileCommand(
    Guid CompanyId,
    string Name,
    string ConfigJson
) : IRequest<BarcodePrinterProfileDto>, ICompanyScopedRequest;

#region Validator
public class CreateBarcodePrinterProfileCommandValidator : AbstractValidator<CreateBarcodePrinterProfileCommand>
{
    public CreateBarcodePrinterProfileCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        // A 200-character name passes and a 201-character one fails; null or empty names fail too.
        RuleFor(x => x.Name).NotEmpty().MaximumLength(200);
        RuleFor(x => x.ConfigJson).NotEmpty();
    }
}
#endregion

#region Handler
public class CreateBarcodePrinterProfileCommandHandler : IRequestHandler<CreateBarcodePrinterProfileCommand, BarcodePrinterProfileDto>
{
    private readonly IApplicationDbContext _db;
    public CreateBarcodePrinterProfileCommandHandler(IApplicationDbContext db) { _db = db; }

    public async Task<BarcodePrinterProfileDto> Handle(CreateBarcodePrinterProfileCommand request, CancellationToken ct)
    {
        var profile = new BranoRel.Domain.Entities.Printing.BarcodePrinterProfile(request.CompanyId, request.Name, request.ConfigJson);
        _db.BarcodePrinterProfiles.Add(profile);
        await _db.SaveChangesAsync(ct);
        // The DTO is built from the entity after saving, so IsDefault carries the entity's own
        // value, since no request field supplies it.
        return new BarcodePrinterProfileDto(profile.Id, profile.CompanyId, profile.Name, profile.ConfigJson, profile.IsDefault);
    }
}
#endregion
