/*
 * Updates one message template of a company and keeps the default flags from overlapping. The
 * handler finds the non-deleted template by id within the company and normalises its channel and
 * category. When the update marks the template as default, it clears the default on templates that
 * overlap with it. It then applies the update and commits all changes in a single
 * SaveChangesAsync.
 */
using BranoRel.Application.Common.Exceptions;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Notifications.Dtos;
using BranoRel.Domain.Entities.Notifications;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Notifications.Commands;

public record UpdateMessageTemplateCommand(
    Guid CompanyId,
    Guid TemplateId,
    string Name,
    string Channel,
    string VoucherCategory,
    string TemplateText,
    bool IsDefault
) : IRequest<MessageTemplateDto>, ICompanyScopedRequest;

public class UpdateMessageTemplateCommandHandler : IRequestHandler<UpdateMessageTemplateCommand, MessageTemplateDto>
{
    private readonly IApplicationDbContext _db;

    public UpdateMessageTemplateCommandHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<MessageTemplateDto> Handle(UpdateMessageTemplateCommand request, CancellationToken ct)
    {
        // The company filter means an id that belongs to another company ends in NotFound, the
        // same as a missing or deleted template.
        var template = await _db.MessageTemplates
            .FirstOrDefaultAsync(t => t.Id == request.TemplateId && t.CompanyId == request.CompanyId && !t.IsDeleted, ct);

        if (template == null)
        {
            throw new Shared.Exceptions.NotFoundException(nameof(MessageTemplate), request.TemplateId);
        }

        // Blank values become "all", and other values are trimmed and lower-cased, e.g. " SMS "
        // becomes "sms".
        var channel = string.IsNullOrWhiteSpace(request.Channel) ? "all" : request.Channel.Trim().ToLowerInvariant();
        var category = string.IsNullOrWhiteSpace(request.VoucherCategory) ? "all" : request.VoucherCategory.Trim().ToLowerInvariant();

        // If we are setting this as default, unset other defaults for the same category and channel
        if (request.IsDefault)
        {
            // Templates overlap when the category matches exactly and either the channels match or
            // one side is "all". For example, making an "sms" default clears an existing "all"
            // default in the same category, and the reverse also holds.
            var otherDefaults = await _db.MessageTemplates
                .Where(t => t.CompanyId == request.CompanyId
                         && t.Id != template.Id
                         && !t.IsDeleted
                         && t.VoucherCategory == category
                         && (t.Channel == channel || t.Channel == "all" || channel == "all"))
                .ToListAsync(ct);

            foreach (var other in otherDefaults)
            {
                other.SetDefault(false);
            }
        }

        // Only the channel and category are normalised; Name and TemplateText are stored as given.
        template.Update(request.Name, channel, category, request.TemplateText, request.IsDefault);

        // This one save commits both the cleared defaults and this update.
        await _db.SaveChangesAsync(ct);

        return new MessageTemplateDto(
            template.Id,
            template.CompanyId,
            template.Name,
            template.Channel,
            template.VoucherCategory,
            template.TemplateText,
            template.IsDefault,
            template.CreatedAtUtc
        );
    }
}
