/*
 * Deletes one message template, but only if it belongs to the given company and isn't already
 * flagged deleted; otherwise a not-found error is raised.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Notifications.Commands;

public record DeleteMessageTemplateCommand(Guid CompanyId, Guid TemplateId) : IRequest, ICompanyScopedRequest;

public class DeleteMessageTemplateCommandHandler : IRequestHandler<DeleteMessageTemplateCommand>
{
    private readonly IApplicationDbContext _db;
    public DeleteMessageTemplateCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task Handle(DeleteMessageTemplateCommand request, CancellationToken ct)
    {
        // Matching on CompanyId keeps one company from deleting another company's template.
        // Filtering on IsDeleted makes a repeat delete raise NotFound instead of succeeding
        // quietly.
        var template = await _db.MessageTemplates.FirstOrDefaultAsync(
            t => t.Id == request.TemplateId && t.CompanyId == request.CompanyId && !t.IsDeleted, ct);
        if (template is null)
        {
            throw new NotFoundException("MessageTemplate", request.TemplateId);
        }

        _db.MessageTemplates.Remove(template);
        await _db.SaveChangesAsync(ct);
    }
}
