namespace BranoRel.Application.Features.Notifications;

using BranoRel.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

/// <summary>READ the per-tenant WhatsApp delivery configuration.</summary>
public sealed record GetWhatsAppDeliverySettingsQuery(Guid CompanyId) : IRequest<WhatsAppDeliverySettingsDto>, ICompanyScopedRequest;

/// <summary>
/// UPDATE the per-tenant WhatsApp delivery configuration. A null app secret means "keep stored"
/// (the read DTO only says whether one is configured, never the value), so the tenant saves its
/// ordinary config without re-entering the secret.
/// </summary>
public sealed record UpdateWhatsAppDeliverySettingsCommand(
    Guid CompanyId,
    string? TextTemplateName,
    string? DocumentTemplateName,
    string? TemplateLanguage,
    string? WebhookVerifyToken,
    string? AppSecret) : IRequest<WhatsAppDeliverySettingsDto>, ICompanyScopedRequest;

/// <summary>Maps the resolved settings to the presentation DTO.</summary>
public static class WhatsAppDeliverySettingsView
{
    /// <summary>
    /// Relative path only; the host part is left to the caller. The company id is embedded so each
    /// tenant gets its own webhook URL.
    /// </summary>
    public static string WebhookPath(Guid companyId)
        => $"/api/v1/companies/{companyId}/notifications/whatsapp-webhook";

    /// <summary>
    /// The app secret never leaves as a value; only whether a non-blank one is stored is reported,
    /// so the DTO can be shown to the tenant.
    /// </summary>
    public static WhatsAppDeliverySettingsDto ToDto(Guid companyId, WhatsAppDeliverySettings s)
        => new(s.TextTemplateName, s.DocumentTemplateName, s.Language, s.WebhookVerifyToken,
            HasAppSecret: !string.IsNullOrWhiteSpace(s.AppSecret),
            WebhookPath: WebhookPath(companyId));

    /// <summary>Delivery reports are on only when both the verify token and the app secret are set.</summary>
    public static bool ReportsOn(WhatsAppDeliverySettings s)
        => !string.IsNullOrWhiteSpace(s.WebhookVerifyToken) && !string.IsNullOrWhiteSpace(s.AppSecret);
}

public sealed class GetWhatsAppDeliverySettingsQueryHandler
    : IRequestHandler<GetWhatsAppDeliverySettingsQuery, WhatsAppDeliverySettingsDto?>
{
    private readonly IApplicationDbContext _db;

    public GetWhatsAppDeliverySettingsQueryHandler(IApplicationDbContext db) => _db = db;

    /// <summary>
    /// Returns null when no company row matches the id, so an unknown company is distinguishable
    /// from one with empty settings.
    /// </summary>
    public async Task<WhatsAppDeliverySettingsDto?> Handle(GetWhatsAppDeliverySettingsQuery request, CancellationToken ct)
    {
        // Only the settings column is projected, untracked, since this path never writes.
        var row = await _db.Companies
            .AsNoTracking()
            .Where(c => c.Id == request.CompanyId)
            .Select(c => new { c.WhatsappDeliveryJson })
            .FirstOrDefaultAsync(ct);
        if (row is null) return null; // unknown company
        return WhatsAppDeliverySettingsView.ToDto(request.CompanyId, WhatsAppDeliverySettings.Parse(row.WhatsappDeliveryJson));
    }
}

public sealed class UpdateWhatsAppDeliverySettingsCommandHandler
    : IRequestHandler<UpdateWhatsAppDeliverySettingsCommand, WhatsAppDeliverySettingsDto?>
{
    private readonly IApplicationDbContext _db;

    public UpdateWhatsAppDeliverySettingsCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<WhatsAppDeliverySettingsDto?> Handle(UpdateWhatsAppDeliverySettingsCommand request, CancellationToken ct)
    {
        var company = await _db.Companies.FirstOrDefaultAsync(c => c.Id == request.CompanyId, ct);
        if (company is null) return null;

        // The stored settings are parsed first only so the app secret can be carried over when the
        // request omits it.
        var current = WhatsAppDeliverySettings.Parse(company.WhatsappDeliveryJson);
        // Every field except the secret is replaced wholesale: a null or blank value in the
        // request clears that stored setting.
        var next = new WhatsAppDeliverySettings
        {
            TextTemplateName = Limit(request.TextTemplateName, 512),
            DocumentTemplateName = Limit(request.DocumentTemplateName, 512),
            TemplateLanguage = Limit(request.TemplateLanguage, 20),
            WebhookVerifyToken = Limit(request.WebhookVerifyToken, 200),
            // null = keep the stored secret
            AppSecret = request.AppSecret is null ? current.AppSecret : Limit(request.AppSecret, 200),
        };
        // The whole settings object is rewritten as one JSON value before a single save.
        company.SetWhatsappDelivery(next.ToJson());
        await _db.SaveChangesAsync(ct);
        // Built from the values just written, not re-read, so the reply shows exactly what was
        // saved.
        return WhatsAppDeliverySettingsView.ToDto(company.Id, next);
    }

    /// <summary>
    /// Trims, turns empty or whitespace-only input into null, then truncates silently; e.g. a
    /// 250-character token is cut to its first 200 characters rather than rejected.
    /// </summary>
    private static string? Limit(string? s, int max)
    {
        var t = s?.Trim();
        if (string.IsNullOrEmpty(t)) return null;
        return t.Length <= max ? t : t[..max];
    }
}
