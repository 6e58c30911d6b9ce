/*
 * Checks an incoming WhatsApp webhook body against the company's stored app secret and, only if
 * the signature verifies, hands each status report in it to the delivery tracker under that
 * company. It reads just the company's delivery settings JSON, untracked, and a missing company
 * sends null to the settings parser. Failed reports are also logged with their error code and
 * title.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;

namespace BranoRel.Application.Features.Notifications;

/// <summary>
/// Hands a webhook's receipts to the tracker, for one company's account.
/// </summary>
public sealed record ReceiveWhatsAppWebhookCommand(
    Guid CompanyId,
    string RawBody,
    string? SignatureHeader) : IRequest<bool>, ICompanyScopedRequest;

/// <summary>
/// `true` when the webhook's signature verified and its receipts were handed on;
/// `false` when its signature would not verify, in which case there is nothing to track.
/// </summary>
public sealed class ReceiveWhatsAppWebhookCommandHandler
    : IRequestHandler<ReceiveWhatsAppWebhookCommand, bool>
{
    private readonly IApplicationDbContext _db;
    private readonly IWhatsAppDeliveryTracker _tracker;
    private readonly ILogger<ReceiveWhatsAppWebhookCommandHandler> _logger;

    public ReceiveWhatsAppWebhookCommandHandler(
        IApplicationDbContext db,
        IWhatsAppDeliveryTracker tracker,
        ILogger<ReceiveWhatsAppWebhookCommandHandler> logger)
    {
        _db = db;
        _tracker = tracker;
        _logger = logger;
    }

    public async Task<bool> Handle(ReceiveWhatsAppWebhookCommand request, CancellationToken ct)
    {
        // Only the settings column is projected, so no full company entity is loaded.
        var company = await _db.Companies.AsNoTracking()
            .Where(c => c.Id == request.CompanyId)
            .Select(c => c.WhatsappDeliveryJson)
            .FirstOrDefaultAsync(ct);

        // Verification uses the raw body exactly as received, before any parsing, so nothing from
        // an unverified body reaches the tracker.
        if (!WhatsAppWebhook.SignatureIsValid(
                WhatsAppDeliverySettings.Parse(company).AppSecret,
                request.RawBody,
                request.SignatureHeader))
        {
            _logger.LogWarning(
                "WhatsApp webhook for company {CompanyId} refused: missing or wrong signature.",
                request.CompanyId);
            return false;
        }

        foreach (WhatsAppStatusReport report in WhatsAppWebhook.StatusReports(request.RawBody))
        {
            // Every report reaches the tracker, failed ones included; the log line below adds to
            // this.
            _tracker.Report(request.CompanyId, report);
            if (report.Status == "failed")
            {
                _logger.LogInformation(
                    "WhatsApp message {MessageId} of company {CompanyId} failed: {Code} {Title}",
                    report.MessageId, request.CompanyId, report.ErrorCode, report.ErrorTitle);
            }
        }

        // Also true when the body held no status reports.
        return true;
    }
}
