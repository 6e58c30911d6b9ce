/*
 * Sets or clears the default flag on one message template owned by the company. The template is
 * found or a NotFoundException is thrown. When setting a default, the handler first demotes the
 * matching templates, then saves every change in one SaveChangesAsync call.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Notifications;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Notifications.Commands;

public class SetDefaultMessageTemplateCommandHandler : IRequestHandler<SetDefaultMessageTemplateCommand>
{
    private readonly IApplicationDbContext _db;

    public SetDefaultMessageTemplateCommandHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task Handle(SetDefaultMessageTemplateCommand request, CancellationToken ct)
    {
        // A missing template, one belonging to another company, or a soft-deleted one all throw
        // the same NotFoundException.
        var template = await _db.MessageTemplates
            .FirstOrDefaultAsync(t => t.Id == request.TemplateId && t.CompanyId == request.CompanyId && !t.IsDeleted, ct)
            ?? throw new NotFoundException(nameof(MessageTemplate), request.TemplateId);

        // Templates match on voucher category and channel. A channel of "all" on either side
        // matches every channel, so an "all" default demotes templates on every channel of that
        // category. Clearing a default touches only this template.
        if (request.IsDefault)
        {
            // Demote the other templates for the same voucher category and channel.
            var others = await _db.MessageTemplates
                .Where(t => t.CompanyId == request.CompanyId
                         && t.Id != template.Id
                         && !t.IsDeleted
                         && t.VoucherCategory == template.VoucherCategory
                         && (t.Channel == template.Channel || t.Channel == "all" || template.Channel == "all"))
                .ToListAsync(ct);
            foreach (var other in others)
            {
                other.SetDefault(false);
            }
        }

        template.SetDefault(request.IsDefault);
        await _db.SaveChangesAsync(ct);
    }
}
