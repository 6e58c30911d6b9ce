using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Queries;
using BranoRel.Application.Features.Reports.Common;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Notifications.Reminders;

/// <summary>The dialog's opening screen — who would be contacted, and how many have no
/// phone to send to. Nothing is sent.</summary>
public record PreviewOutstandingRemindersQuery(Guid CompanyId, OutstandingReminderFilterDto Filter)
    : IRequest<OutstandingReminderPreviewDto>, ICompanyScopedRequest;

public class PreviewOutstandingRemindersQueryHandler
    : IRequestHandler<PreviewOutstandingRemindersQuery, OutstandingReminderPreviewDto>
{
    private readonly IApplicationDbContext _db;
    private readonly IMediator _mediator;

    public PreviewOutstandingRemindersQueryHandler(IApplicationDbContext db, IMediator mediator)
    {
        _db = db;
        _mediator = mediator;
    }

    public async Task<OutstandingReminderPreviewDto> Handle(PreviewOutstandingRemindersQuery request, CancellationToken ct)
    {
        // The same bill lists the Outstanding Bills screen shows — one authority, so the
        // dialog can't disagree with the report it was launched from.
        var data = await _mediator.Send(new GetOutstandingBillsQuery(request.CompanyId, request.Filter.AsOfDate, request.Filter.Method), ct);

        // A missing company gives an empty name rather than failing, so {CompanyName} becomes
        // empty in the preview.
        var companyName = await _db.Companies.AsNoTracking()
            .Where(c => c.Id == request.CompanyId)
            .Select(c => c.Name)
            .FirstOrDefaultAsync(ct) ?? string.Empty;

        // The preview and the send both go through Parties, so the list shown is built by the same
        // rules as the list sent.
        var parties = OutstandingReminders.Parties(data.Receivables, request.Filter, companyName);
        // Totals are over every party matched, including those without a phone; the with-phone and
        // no-phone counts always add up to the party count.
        return new OutstandingReminderPreviewDto(
            data.AsOfDate,
            parties,
            parties.Count(p => p.Phone is not null),
            parties.Count(p => p.Phone is null),
            parties.Sum(p => p.Amount));
    }
}
