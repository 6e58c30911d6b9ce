/*
 * Sends a PDF to one recipient over WhatsApp on behalf of a company, then records the attempt.
 * Handle checks, in order, the company, its WhatsApp credentials, the phone number and the decoded
 * PDF, and returns a failed result with a user-facing message at the first check that fails,
 * before anything is sent or logged. Once past the checks it cleans the file name, adds the branch
 * signature to any caption and sends through the sender. An accepted message id goes to the
 * delivery tracker. A Notification history row is written only when a party ledger is given.
 */
using System.IO;
using System.Linq;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Notifications;
using BranoRel.Shared.Text;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BranoRel.Application.Features.Notifications.Commands;

public class SendWhatsAppDocumentCommandHandler : IRequestHandler<SendWhatsAppDocumentCommand, SendWhatsAppMessageResultDto>
{
    /// <summary>
    /// 15 MiB, which is 15,728,640 bytes, compared against the decoded bytes rather than the length
    /// of the base64 text.
    /// </summary>
    private const int MaxPdfBytes = 15 * 1024 * 1024;
    /// <summary>
    /// Passed to BranchSignature.Apply as the length cap for the caption with its signature added.
    /// </summary>
    private const int CaptionLimit = 1024;

    private readonly IApplicationDbContext _db;
    private readonly IWhatsAppNotificationSender _whatsApp;
    private readonly IWhatsAppDeliveryTracker _tracker;
    private readonly ILogger<SendWhatsAppDocumentCommandHandler> _logger;

    public SendWhatsAppDocumentCommandHandler(
        IApplicationDbContext db,
        IWhatsAppNotificationSender whatsApp,
        IWhatsAppDeliveryTracker tracker,
        ILogger<SendWhatsAppDocumentCommandHandler> logger)
    {
        _db = db;
        _whatsApp = whatsApp;
        _tracker = tracker;
        _logger = logger;
    }

    public async Task<SendWhatsAppMessageResultDto> Handle(SendWhatsAppDocumentCommand request, CancellationToken ct)
    {
        var company = await _db.Companies.FirstOrDefaultAsync(c => c.Id == request.CompanyId, ct);
        if (company == null)
        {
            return new SendWhatsAppMessageResultDto(false, "Company not found.", null);
        }

        if (string.IsNullOrWhiteSpace(company.WhatsappApiKey) || string.IsNullOrWhiteSpace(company.WhatsappPhoneNumberId))
        {
            return new SendWhatsAppMessageResultDto(false,
                "WhatsApp Business Cloud API is not configured. Please enter your API Key/Access Token and Phone Number ID under Settings > SMS and WhatsApp Configuration.",
                null);
        }

        // An empty or whitespace result means the input could not be normalized, so the handler
        // stops here without sending.
        var phoneE164 = PhoneNumberNormalizer.ToIndianE164(request.RecipientPhone);
        if (string.IsNullOrWhiteSpace(phoneE164))
        {
            return new SendWhatsAppMessageResultDto(false, "Invalid phone number. Please enter a valid 10-digit mobile number.", null);
        }

        byte[] content;
        // Malformed base64 throws FormatException, which becomes a failed result instead of an
        // exception reaching the caller.
        try { content = Convert.FromBase64String(request.ContentBase64); }
        catch (FormatException) { return new SendWhatsAppMessageResultDto(false, "The PDF could not be read.", null); }
        if (content.Length == 0)
        {
            return new SendWhatsAppMessageResultDto(false, "There is no PDF to send.", null);
        }
        if (content.Length > MaxPdfBytes)
        {
            return new SendWhatsAppMessageResultDto(false, "The PDF is too large to send on WhatsApp (15 MB at most).", null);
        }

        var fileName = SafeFileName(request.FileName);
        // A caption of only whitespace becomes null, so the document goes without a caption and no
        // signature is looked up.
        var caption = string.IsNullOrWhiteSpace(request.Caption) ? null : request.Caption.Trim();
        if (caption != null)
        {
            var branchSignature = await BranchSignature.ForVoucherAsync(_db, request.CompanyId, request.VoucherId, ct);
            caption = BranchSignature.Apply(caption, branchSignature, CaptionLimit);
        }

        var result = await _whatsApp.SendDocumentAsync(company, phoneE164, content, fileName, "application/pdf", caption, ct);

        // Hand the accepted message to the delivery tracker.
        if (result.Success && !string.IsNullOrWhiteSpace(result.MessageId))
        {
            // The null-forgiving operator is backed by the IsNullOrWhiteSpace check above, and
            // only accepted sends with an id are tracked.
            _tracker.Accepted(company.Id, result.MessageId!, phoneE164);
        }

        // Persist this WhatsApp document dispatch to the Notification history log.
        // It is logged even when Meta rejected it, as a Failed row.
        if (request.PartyLedgerId.HasValue && request.PartyLedgerId.GetValueOrDefault() != Guid.Empty)
        {
            try
            {
                // For example, "bill.pdf" with caption "Thanks" gives "bill.pdf - Thanks".
                // Summaries longer than 200 characters keep 197 characters plus "...", which is
                // exactly 200.
                var summary = fileName + (caption == null ? string.Empty : " - " + caption);
                _db.Notifications.Add(new Notification(
                    request.CompanyId,
                    request.PartyLedgerId.GetValueOrDefault(),
                    request.VoucherId,
                    "WhatsApp Document",
                    summary.Length > 200 ? summary.Substring(0, 197) + "..." : summary,
                    NotificationChannel.WhatsApp,
                    result.Success ? NotificationStatus.Sent : NotificationStatus.Failed));
                // The message has already gone out by now, so a failed save is only logged as a
                // warning and the send result is still returned.
                await _db.SaveChangesAsync(ct);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not persist WhatsApp document history row.");
            }
        }

        // The normalized phone is returned even on failure, so the caller can show which number
        // was tried.
        return new SendWhatsAppMessageResultDto(result.Success, result.ErrorMessage, phoneE164, result.MessageId, result.ViaTemplate);
    }

    /// <summary>
    /// Make the client-supplied file name safe and PDF-shaped. Replaces invalid file-name
    /// characters and path separators with '-', and guarantees the .pdf extension.
    /// </summary>
    public static string SafeFileName(string? name)
    {
        // Separators are added explicitly because Path.GetInvalidFileNameChars depends on the OS,
        // and on Unix it omits '\\' and ':'.
        var invalid = Path.GetInvalidFileNameChars().Concat(new[] { '/', '\\', ':' }).ToHashSet();
        // For example, " ../a:b " is trimmed to "../a:b", mapped to "..-a-b", then trimmed of
        // leading and trailing dots, dashes and spaces to "a-b".
        var clean = new string((name ?? string.Empty).Trim().Select(c => invalid.Contains(c) ? '-' : c).ToArray()).Trim(' ', '.', '-');
        if (clean.Length == 0)
        {
            // Reached for a null, blank or all-punctuation name such as "...".
            clean = "document";
        }
        if (!clean.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            clean += ".pdf";
        }
        // The limit is 120 characters: 116 kept plus ".pdf". A long name that already ended in
        // ".pdf" loses that suffix in the cut and gets it back here.
        return clean.Length > 120 ? clean.Substring(0, 116) + ".pdf" : clean;
    }
}
