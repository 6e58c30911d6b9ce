/*
 * Deletes one invoice print template scoped to a company. The handler looks it up by template id
 * and company id and throws NotFoundException when no row matches. Otherwise it removes the
 * template, saves and returns Unit.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Printing.Commands;

/// <summary>
/// Delete an invoice print template.
/// </summary>
public record DeleteInvoicePrintTemplateCommand(
    Guid CompanyId,
    Guid TemplateId
) : IRequest<Unit>, ICompanyScopedRequest;

#region Handler
public class DeleteInvoicePrintTemplateCommandHandler : IRequestHandler<DeleteInvoicePrintTemplateCommand, Unit>
{
    private readonly IApplicationDbContext _db;
    public DeleteInvoicePrintTemplateCommandHandler(IApplicationDbContext db) { _db = db; }

    public async Task<Unit> Handle(DeleteInvoicePrintTemplateCommand request, CancellationToken ct)
    {
        // A template id that exists under a different company still yields NotFoundException,
        // carrying the requested TemplateId.
        var entity = await _db.InvoicePrintTemplates
            .FirstOrDefaultAsync(t => t.Id == request.TemplateId && t.CompanyId == request.CompanyId, ct)
            ?? throw new NotFoundException(nameof(BranoRel.Domain.Entities.Printing.InvoicePrintTemplate), request.TemplateId);

        _db.InvoicePrintTemplates.Remove(entity);
        await _db.SaveChangesAsync(ct);
        // Unit.Value is returned because the request type declares no result beyond completion.
        return Unit.Value;
    }
}
#endregion
