/*
 * Sends a WhatsApp text message for a company, using the same sequence as the document handler. It
 * checks the company and its credentials, then normalizes the phone. It always adds the branch
 * signature to the text and sends it. Accepted message ids go to the delivery tracker. A
 * Notification history row, Sent or Failed, is written when a non-empty party ledger id is given.
 * Failures in the checks return a failed result with a message, not an exception.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Notifications;
using BranoRel.Shared.Text;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;
namespace BranoRel.Application.Features.Notifications.Commands;

public class SendWhatsAppMessageCommandHandler : IRequestHandler<SendWhatsAppMessageCommand, SendWhatsAppMessageResultDto>
{
    private readonly IApplicationDbContext _db;
    private readonly IWhatsAppNotificationSender _whatsAppSender;
    private readonly IWhatsAppDeliveryTracker _tracker;
    private readonly Microsoft.Extensions.Logging.ILogger<SendWhatsAppMessageCommandHandler> _logger;

    public SendWhatsAppMessageCommandHandler(
        IApplicationDbContext db,
        IWhatsAppNotificationSender whatsAppSender,
        IWhatsAppDeliveryTracker tracker,
        Microsoft.Extensions.Logging.ILogger<SendWhatsAppMessageCommandHandler> logger)
    {
        _db = db;
        _whatsAppSender = whatsAppSender;
        _tracker = tracker;
        _logger = logger;
    }

    public async Task<SendWhatsAppMessageResultDto> Handle(SendWhatsAppMessageCommand request, CancellationToken ct)
    {
        // The lookup goes by company id alone; the credentials are read from the loaded entity
        // below.
        var company = await _db.Companies.FirstOrDefaultAsync(c => c.Id == request.CompanyId, ct);
        if (company == null)
        {
            return new SendWhatsAppMessageResultDto(false, "Company not found.", null);
        }

        if (string.IsNullOrWhiteSpace(company.WhatsappApiKey) || string.IsNullOrWhiteSpace(company.WhatsappPhoneNumberId))
        {
            return new SendWhatsAppMessageResultDto(false, "WhatsApp Business Cloud API is not configured. Please enter your API Key/Access Token and Phone Number ID under Settings > SMS and WhatsApp Configuration.", null);
        }

        // Normalize phone number to Indian E.164 format
        string phoneE164 = PhoneNumberNormalizer.ToIndianE164(request.RecipientPhone);
        // An empty or whitespace result means the input could not be normalized, so the handler
        // stops without sending.
        if (string.IsNullOrWhiteSpace(phoneE164))
        {
            return new SendWhatsAppMessageResultDto(false, "Invalid phone number. Please enter a valid 10-digit mobile number.", null);
        }

        // Append branch signature to the message body
        var rawMessage = request.Message;
        // The signature is looked up even when VoucherId is null; ForVoucherAsync receives the
        // nullable id as it is.
        var branchSignature = await BranchSignature.ForVoucherAsync(_db, request.CompanyId, request.VoucherId, ct);
        // 4096 is the length cap handed to Apply for the signed text, larger than the 1024 used
        // for document captions.
        var message = BranchSignature.Apply(rawMessage, branchSignature, 4096);

        // Send the message
        var sendResult = await _whatsAppSender.SendAsync(company, phoneE164, message, ct);

        // Hand the accepted message to the delivery tracker.
        if (sendResult.Success && !string.IsNullOrWhiteSpace(sendResult.MessageId))
        {
            // The null-forgiving operator is backed by the IsNullOrWhiteSpace check above.
            _tracker.Accepted(company.Id, sendResult.MessageId!, phoneE164);
        }

        // Persist notification message logging to database if PartyLedgerId is provided.
        // Logged even when Meta rejected the send, as a Failed row.
        if (request.PartyLedgerId.HasValue && request.PartyLedgerId.Value != Guid.Empty)
        {
            try
            {
                // The history summary uses the unsigned request.Message, truncated to 197
                // characters plus "..." when it is over 200, so the branch signature never appears
                // in the log.
                var notification = new Notification(
                    request.CompanyId,
                    request.PartyLedgerId.Value,
                    request.VoucherId,
                    "WhatsApp Message",
                    request.Message.Length > 200 ? request.Message.Substring(0, 197) + "..." : request.Message,
                    NotificationChannel.WhatsApp,
                    sendResult.Success ? NotificationStatus.Sent : NotificationStatus.Failed
                );
                _db.Notifications.Add(notification);
                // The message has already been sent here, so a failed save must not turn a
                // successful send into an error.
                await _db.SaveChangesAsync(ct);
            }
            catch (Exception ex)
            {
                // The history row is lost in this case, but the caller still receives the real
                // send result.
                _logger.LogWarning(ex, "Could not persist WhatsApp notification history row.");
            }
        }

        // The normalized phone is returned whether the send succeeded or not.
        return new SendWhatsAppMessageResultDto(sendResult.Success, sendResult.ErrorMessage, phoneE164, sendResult.MessageId, sendResult.ViaTemplate);
    }
}
