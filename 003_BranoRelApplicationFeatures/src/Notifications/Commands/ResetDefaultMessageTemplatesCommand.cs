/*
 * Replaces every message template of one company with the default seed set. The handler loads and
 * removes all templates carrying the company id, saves, then adds the entities produced by
 * GetMessageTemplatesQueryHandler.GetDefaultSeedTemplates, saves again, and maps those seeded
 * entities to DTOs.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Notifications.Dtos;
using BranoRel.Application.Features.Notifications.Queries;
using BranoRel.Domain.Entities.Notifications;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Notifications.Commands;

public record ResetDefaultMessageTemplatesCommand(Guid CompanyId) : IRequest<IReadOnlyList<MessageTemplateDto>>, ICompanyScopedRequest;

public class ResetDefaultMessageTemplatesCommandHandler : IRequestHandler<ResetDefaultMessageTemplatesCommand, IReadOnlyList<MessageTemplateDto>>
{
    private readonly IApplicationDbContext _db;

    public ResetDefaultMessageTemplatesCommandHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<IReadOnlyList<MessageTemplateDto>> Handle(ResetDefaultMessageTemplatesCommand request, CancellationToken ct)
    {
        // 1. Delete all existing templates for this company
        var existingTemplates = await _db.MessageTemplates
            .Where(t => t.CompanyId == request.CompanyId)
            .ToListAsync(ct);

        _db.MessageTemplates.RemoveRange(existingTemplates);
        // The removal is committed on its own here, before the seeds are added, so a failure in
        // the second save leaves the earlier removal in place.
        await _db.SaveChangesAsync(ct);

        // 2. Re-seed default templates
        var defaults = GetMessageTemplatesQueryHandler.GetDefaultSeedTemplates(request.CompanyId);

        _db.MessageTemplates.AddRange(defaults);
        await _db.SaveChangesAsync(ct);

        // The DTOs are built from the in-memory seed entities rather than by re-querying, so they
        // show the values those entities hold after the save.
        return defaults.Select(t => new MessageTemplateDto(
            t.Id,
            t.CompanyId,
            t.Name,
            t.Channel,
            t.VoucherCategory,
            t.TemplateText,
            t.IsDefault,
            t.CreatedAtUtc
        )).ToList();
    }
}
