namespace BranoRel.Application.Features.Notifications;

using System.Security.Cryptography;
using System.Text;
using BranoRel.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Answers Meta's GET subscription challenge for this tenant's own webhook URL. Returns the raw
/// challenge on a match and null on every other input — wrong mode, missing challenge, no verify
/// token configured, token mismatch. The token compare is constant-time.
/// </summary>
public sealed record VerifyWhatsAppWebhookQuery(Guid CompanyId, string? Mode, string? VerifyToken, string? Challenge)
    : IRequest<string?>, ICompanyScopedRequest;

public sealed class VerifyWhatsAppWebhookQueryHandler : IRequestHandler<VerifyWhatsAppWebhookQuery, string?>
{
    private readonly IApplicationDbContext _db;

    public VerifyWhatsAppWebhookQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<string?> Handle(VerifyWhatsAppWebhookQuery request, CancellationToken ct)
    {
        // Mode is compared ordinally and must be exactly "subscribe"; a missing challenge fails
        // before any database read.
        if (!string.Equals(request.Mode, "subscribe", StringComparison.Ordinal)
            || string.IsNullOrEmpty(request.Challenge))
            return null;

        var json = await _db.Companies.AsNoTracking()
            .Where(c => c.Id == request.CompanyId)
            .Select(c => c.WhatsappDeliveryJson)
            .FirstOrDefaultAsync(ct);
        var expected = WhatsAppDeliverySettings.Parse(json).WebhookVerifyToken;
        // An unset stored token never matches, even when the request also sends an empty token.
        if (string.IsNullOrEmpty(expected) || string.IsNullOrEmpty(request.VerifyToken))
            return null;

        // Both tokens are compared as UTF-8 bytes. The length check runs first because the
        // fixed-time compare needs equal lengths, so a length mismatch returns early and only
        // equal-length compares run in constant time.
        var a = Encoding.UTF8.GetBytes(expected);
        var b = Encoding.UTF8.GetBytes(request.VerifyToken);
        return a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b)
            ? request.Challenge
            : null;
    }
}
