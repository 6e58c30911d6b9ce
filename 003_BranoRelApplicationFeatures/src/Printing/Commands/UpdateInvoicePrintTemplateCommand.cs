/*
 * Renames and reconfigures one invoice print template owned by a company. The validator requires
 * non-default company and template ids, a name of at most 200 characters and non-empty ConfigJson.
 * The handler finds the template by id within that company and applies the new values through the
 * entity's Update. It then saves and returns the mapping produced by InvoicePrintTemplateDto.From.
 */
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Printing.Dtos;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Features.Printing.Commands;

public record UpdateInvoicePrintTemplateCommand(
    Guid CompanyId, Guid TemplateId, string Name, string ConfigJson)
    : IRequest<InvoicePrintTemplateDto>, ICompanyScopedRequest;

public class UpdateInvoicePrintTemplateCommandValidator : AbstractValidator<UpdateInvoicePrintTemplateCommand>
{
    public UpdateInvoicePrintTemplateCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.TemplateId).NotEmpty();
        RuleFor(x => x.Name).NotEmpty().MaximumLength(200);
        RuleFor(x => x.ConfigJson).NotEmpty();
    }
}

public class UpdateInvoicePrintTemplateCommandHandler : IRequestHandler<UpdateInvoicePrintTemplateCommand, InvoicePrintTemplateDto>
{
    private readonly IApplicationDbContext _db;
    public UpdateInvoicePrintTemplateCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<InvoicePrintTemplateDto> Handle(UpdateInvoicePrintTemplateCommand request, CancellationToken ct)
    {
        // The company filter keeps a template id from another company from being updated. Such a
        // call throws NotFoundException with the template id.
        var template = await _db.InvoicePrintTemplates
            .FirstOrDefaultAsync(t => t.Id == request.TemplateId && t.CompanyId == request.CompanyId, ct)
            ?? throw new NotFoundException("InvoicePrintTemplate", request.TemplateId);

        // The change lives only on the tracked entity until SaveChangesAsync runs.
        template.Update(request.Name, request.ConfigJson);
        await _db.SaveChangesAsync(ct);

        // The mapping is delegated to the DTO's From factory instead of a constructor call.
        return InvoicePrintTemplateDto.From(template);
    }
}
