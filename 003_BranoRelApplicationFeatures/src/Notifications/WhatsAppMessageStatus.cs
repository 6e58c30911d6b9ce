/*
 * Looks up a tenant's recorded WhatsApp delivery status for a message. It reads the company's
 * stored delivery settings JSON, decides whether delivery reports are on, and passes that flag
 * with the company and message ids to the delivery tracker, whose result is returned.
 */
namespace BranoRel.Application.Features.Notifications;

using BranoRel.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

/// <summary>The recorded cloud-API delivery status of a WhatsApp-sent message (tenant API contract).</summary>
public sealed record GetWhatsAppMessageStatusQuery(Guid CompanyId, string MessageId)
    : IRequest<WhatsAppMessageStatusDto>, ICompanyScopedRequest;

public sealed class GetWhatsAppMessageStatusQueryHandler
    : IRequestHandler<GetWhatsAppMessageStatusQuery, WhatsAppMessageStatusDto>
{
    private readonly IApplicationDbContext _db;
    private readonly IWhatsAppDeliveryTracker _tracker;

    public GetWhatsAppMessageStatusQueryHandler(IApplicationDbContext db, IWhatsAppDeliveryTracker tracker)
    { _db = db; _tracker = tracker; }

    public async Task<WhatsAppMessageStatusDto> Handle(GetWhatsAppMessageStatusQuery request, CancellationToken ct)
    {
        // A missing company does not end the query with null; its null JSON still goes to Parse.
        var json = await _db.Companies.AsNoTracking()
            .Where(c => c.Id == request.CompanyId)
            .Select(c => c.WhatsappDeliveryJson)
            .FirstOrDefaultAsync(ct);
        // True only when both the webhook verify token and the app secret are non-blank.
        var reportsOn = WhatsAppDeliverySettingsView.ReportsOn(WhatsAppDeliverySettings.Parse(json));
        return _tracker.Get(request.CompanyId, request.MessageId, reportsOn);
    }
}
