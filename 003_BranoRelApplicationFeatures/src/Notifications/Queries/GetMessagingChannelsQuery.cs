/*
 * Tells a caller whether SMS and WhatsApp sending are available for a company, with a user-facing
 * sentence for each channel. The SMS readiness and wording come from the SMS sender's own check of
 * the company. WhatsApp readiness is worked out here from the stored settings. An unknown company
 * id returns both channels as not ready with "Company not found." instead of throwing.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Notifications.Dtos;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Notifications.Queries;

public record GetMessagingChannelsQuery(Guid CompanyId) : IRequest<MessagingChannelsDto>, ICompanyScopedRequest;

public class GetMessagingChannelsQueryHandler : IRequestHandler<GetMessagingChannelsQuery, MessagingChannelsDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ISmsTextSender _sms;

    public GetMessagingChannelsQueryHandler(IApplicationDbContext db, ISmsTextSender sms)
    {
        _db = db;
        _sms = sms;
    }

    public async Task<MessagingChannelsDto> Handle(GetMessagingChannelsQuery request, CancellationToken ct)
    {
        var company = await _db.Companies.AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == request.CompanyId, ct);
        if (company is null)
            return new MessagingChannelsDto(false, "Company not found.", false, "Company not found.");

        var (smsReady, smsSource) = _sms.DescribeTextSms(company);

        // WhatsApp counts as ready only when both the API key and the phone number id are
        // non-blank; either one alone is not enough.
        var whatsappReady = !string.IsNullOrWhiteSpace(company.WhatsappApiKey)
                            && !string.IsNullOrWhiteSpace(company.WhatsappPhoneNumberId);
        var whatsappSource = whatsappReady
            ? "Sent from your WhatsApp Business number (Meta Cloud API)."
            : "WhatsApp Business API is not set up (Settings › SMS and WhatsApp Configuration). WhatsApp on this PC still works.";

        return new MessagingChannelsDto(smsReady, smsSource, whatsappReady, whatsappSource);
    }
}
