/*
 * Creates an invoice print template for a company and returns it as a DTO. The validator sets the
 * input rules. The handler constructs the domain entity from the request, adds it to the context,
 * saves, and leaves the mapping to InvoicePrintTemplateDto.From.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Printing.Dtos;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.Printing.Commands;

/// <summary>
/// Create an invoice print template for a company.
/// </summary>
public record CreateInvoicePrintTemplateCommand(
    Guid CompanyId,
    string Name,
    string ConfigJson
) : IRequest<InvoicePrintTemplateDto>, ICompanyScopedRequest;

#region Validator
public class CreateInvoicePrintTemplateCommandValidator : AbstractValidator<CreateInvoicePrintTemplateCommand>
{
    public CreateInvoicePrintTemplateCommandValidator()
    {
        // NotEmpty on a Guid rejects Guid.Empty, so a default company id is refused.
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.Name).NotEmpty().MaximumLength(200);
        RuleFor(x => x.ConfigJson).NotEmpty();
    }
}
#endregion

#region Handler
public class CreateInvoicePrintTemplateCommandHandler : IRequestHandler<CreateInvoicePrintTemplateCommand, InvoicePrintTemplateDto>
{
    private readonly IApplicationDbContext _db;
    public CreateInvoicePrintTemplateCommandHandler(IApplicationDbContext db) { _db = db; }

    public async Task<InvoicePrintTemplateDto> Handle(CreateInvoicePrintTemplateCommand request, CancellationToken ct)
    {
        var template = new BranoRel.Domain.Entities.Printing.InvoicePrintTemplate(request.CompanyId, request.Name, request.ConfigJson);
        _db.InvoicePrintTemplates.Add(template);
        await _db.SaveChangesAsync(ct);
        // Mapping runs only after SaveChangesAsync completes, so the DTO describes the template
        // that was just saved.
        return InvoicePrintTemplateDto.From(template);
    }
}
#endregion
