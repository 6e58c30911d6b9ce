/*
 * Creates a message template for a company after confirming the company exists, normalizing
 * channel and category so a blank value means "all". If the new template is a default, it first
 * clears the default flag on live templates it overlaps. A single save then stores those changes
 * together with the new row, and the handler returns the stored values as a DTO.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Notifications.Dtos;
using BranoRel.Domain.Entities.Notifications;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Notifications.Commands;

public record CreateMessageTemplateCommand(
    Guid CompanyId, string Name, string Channel, string VoucherCategory, string TemplateText, bool IsDefault)
    : IRequest<MessageTemplateDto>, ICompanyScopedRequest;

public class CreateMessageTemplateCommandHandler : IRequestHandler<CreateMessageTemplateCommand, MessageTemplateDto>
{
    private readonly IApplicationDbContext _db;
    public CreateMessageTemplateCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<MessageTemplateDto> Handle(CreateMessageTemplateCommand request, CancellationToken ct)
    {
        if (await _db.Companies.FindAsync(new object[] { request.CompanyId }, ct) is null)
        {
            throw new NotFoundException("Company", request.CompanyId);
        }

        // For example, " SMS " becomes "sms", while an empty or whitespace channel becomes "all";
        // category follows the same rule.
        var channel = string.IsNullOrWhiteSpace(request.Channel) ? "all" : request.Channel.Trim().ToLowerInvariant();
        var category = string.IsNullOrWhiteSpace(request.VoucherCategory) ? "all" : request.VoucherCategory.Trim().ToLowerInvariant();

        if (request.IsDefault)
        {
            // Two templates overlap when their category matches exactly and their channels are
            // equal or either one is "all". So a new "sms" default clears existing "sms" and "all"
            // defaults in that category, while a new "all" default clears every channel's default
            // there.
            var existing = await _db.MessageTemplates
                .Where(t => t.CompanyId == request.CompanyId && !t.IsDeleted
                    && t.VoucherCategory == category
                    && (t.Channel == channel || t.Channel == "all" || channel == "all"))
                .ToListAsync(ct);
            foreach (var e in existing)
            {
                e.SetDefault(false);
            }
        }

        var template = new MessageTemplate(
            request.CompanyId, request.Name, channel, category, request.TemplateText, request.IsDefault);
        _db.MessageTemplates.Add(template);
        // The cleared defaults and the insert are committed in this one save.
        await _db.SaveChangesAsync(ct);

        return new MessageTemplateDto(template.Id, template.CompanyId, template.Name, template.Channel,
            template.VoucherCategory, template.TemplateText, template.IsDefault, template.CreatedAtUtc);
    }
}
