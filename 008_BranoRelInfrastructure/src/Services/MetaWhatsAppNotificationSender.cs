using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Notifications;
using BranoRel.Domain.Common;
using BranoRel.Domain.Entities.Accounting;

namespace BranoRel.Infrastructure.Services;

/// <summary>
/// The tenant's own WhatsApp Business Cloud API integration (Meta). There is deliberately no shared
/// platform number - every company registers their own number and gets their own token stored on
/// the tenant record - so WhatsApp availability is a property of a company, not a platform-wide switch.
/// </summary>
/// <remarks>
/// Important nuance that shapes this whole class: Meta only accepts free-form ("type": "text")
/// messages inside the 24-hour customer service window, which opens when the customer messages
/// the business first. A proactive notification is therefore not a free-form message at all,
/// it's a pre-approved template with placeholders.
/// <br/>
/// So when the company has configured a template, this class sends that, with the message as the
/// body placeholder (see <see cref="WhatsAppDeliverySettings.TemplateParameter"/>). When it hasn't,
/// it falls back to a raw text message and relies on the account already being inside that
/// 24-hour window.
/// </remarks>
public class MetaWhatsAppNotificationSender : IWhatsAppNotificationSender
{
    /// <summary>
    /// Pinned rather than "latest", so a version bump on Meta's side doesn't
    /// silently change tenants' payload format in production.
    /// </summary>
    private const string GraphApiVersion = "v20.0";

    /// <summary>
    /// Clients come from the factory per call under the "MetaWhatsAppClient" name, so handler
    /// lifetime stays with the factory while each send disposes its own client.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfiguration _configuration;
    private readonly ILogger<MetaWhatsAppNotificationSender> _logger;

    public MetaWhatsAppNotificationSender(IHttpClientFactory httpClientFactory, IConfiguration configuration, ILogger<MetaWhatsAppNotificationSender> logger)
    {
        _httpClientFactory = httpClientFactory;
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>The Graph API's address, from <c>WhatsApp:GraphBaseUrl</c> (default <c>https://graph.facebook.com</c>).</summary>
    private string GraphBaseUrl => (_configuration["WhatsApp:GraphBaseUrl"] is { Length: > 0 } url ? url : "https://graph.facebook.com").TrimEnd('/');

    public async Task<WhatsAppSendResult> SendAsync(Company company, string toPhoneE164, string message, CancellationToken ct)
    {
        // WhatsappApiKey holds the Meta access token; together with the phone number id it fully
        // identifies the sending number.
        var token = company.WhatsappApiKey;
        var phoneNumberId = company.WhatsappPhoneNumberId;

        if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(phoneNumberId))
        {
            // "API Key" (WhatsappApiKey) plus a Phone Number ID is all Meta needs for a WhatsApp
            // Business Cloud API number, so there isn't a separate sender number to configure -
            // the message is delivered from the phone number those two identify.
            return new WhatsAppSendResult(false, "WhatsApp isn't configured for this company yet (missing API Key/Access Token or Phone Number ID under Settings > SMS and WhatsApp Configuration).");
        }

        // The number is passed through as given; no E.164 check is made here.
        if (string.IsNullOrWhiteSpace(toPhoneE164))
        {
            return new WhatsAppSendResult(false, "No usable phone number found for this customer.");
        }

        try
        {
            // Parsing sits inside the try so that malformed delivery settings are reported as a
            // send failure instead of escaping to the caller.
            var delivery = WhatsAppDeliverySettings.Parse(company.WhatsappDeliveryJson);
            var templateName = delivery.TextTemplateName;

            // No usable template name => the account has to already be inside the 24-hour
            // customer-service window for this to land as a real message at all.
            var body = string.IsNullOrWhiteSpace(templateName)
                ? JsonSerializer.Serialize(new
                {
                    messaging_product = "whatsapp",
                    to = toPhoneE164,
                    type = "text",
                    text = new { preview_url = false, body = message }
                })
                : TemplateBody(
                    toPhoneE164,
                    templateName,
                    delivery.Language,
                    header: null,
                    bodyText: WhatsAppDeliverySettings.TemplateParameter(message));

            using var client = _httpClientFactory.CreateClient("MetaWhatsAppClient");
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{GraphBaseUrl}/{GraphApiVersion}/{phoneNumberId}/messages");
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");

            // The Meta access token goes in the Authorization header rather than the URL (?access_token=...),
            // where it would otherwise end up in access logs and proxy histories verbatim.
            request.Headers.Add("Authorization", $"Bearer {token}");

            using var response = await client.SendAsync(request, ct);
            var responseBody = await response.Content.ReadAsStringAsync(ct);

            if (response.IsSuccessStatusCode)
            {
                // ViaTemplate tells the caller whether the message went out as a template or
                // relied on an open 24-hour window.
                return new WhatsAppSendResult(true, null, MessageId: MessageIdOf(responseBody), ViaTemplate: !string.IsNullOrWhiteSpace(templateName));
            }

            _logger.LogWarning("WhatsApp send failed for company {CompanyId}: {StatusCode} {Body}", company.Id, response.StatusCode, responseBody);
            // Meta's own error text, or a mapped reason, is preferred over the bare status code.
            return new WhatsAppSendResult(false, ExtractErrorMessage(responseBody) ?? $"The WhatsApp API rejected this message ({(int)response.StatusCode}).");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "WhatsApp send threw an exception for company {CompanyId}", company.Id);
            return new WhatsAppSendResult(false, "Could not reach the WhatsApp API.");
        }
    }

    /// <summary>
    /// Two round trips: upload the bytes to get a media id, then send a message that points to that
    /// id. A failure in either step returns before the message is sent.
    /// </summary>
    public async Task<WhatsAppSendResult> SendDocumentAsync(Company company, string toPhoneE164, byte[] content, string fileName, string mimeType, string? caption, CancellationToken ct)
    {
        var accessToken = company.WhatsappApiKey;
        var phoneNumberId = company.WhatsappPhoneNumberId;

        if (string.IsNullOrWhiteSpace(accessToken) || string.IsNullOrWhiteSpace(phoneNumberId))
        {
            return new WhatsAppSendResult(false, "WhatsApp isn't configured for this company yet (missing API Key/Access Token or Phone Number ID under Settings > SMS and WhatsApp Configuration).");
        }

        if (string.IsNullOrWhiteSpace(toPhoneE164))
        {
            return new WhatsAppSendResult(false, "No usable phone number found for this customer.");
        }

        // A null content array throws here, outside the try, rather than returning a result.
        if (content.Length == 0)
        {
            return new WhatsAppSendResult(false, "There is no file to send.");
        }

        try
        {
            using var client = _httpClientFactory.CreateClient("MetaWhatsAppClient");

            // 1. Upload the file to Meta's media endpoint, which returns an id that the
            //    actual ("type": "document") message then references.
            string mediaId;
            using (var form = new MultipartFormDataContent())
            {
                form.Add(new StringContent("whatsapp"), "messaging_product");
                form.Add(new StringContent(mimeType), "type");
                var part = new ByteArrayContent(content);
                part.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(mimeType);
                form.Add(part, "file", fileName);

                using var upload = new HttpRequestMessage(HttpMethod.Post, $"{GraphBaseUrl}/{GraphApiVersion}/{phoneNumberId}/media");
                upload.Content = form;
                upload.Headers.Add("Authorization", $"Bearer {accessToken}");

                using var uploaded = await client.SendAsync(upload, ct);
                var uploadedBody = await uploaded.Content.ReadAsStringAsync(ct);
                if (!uploaded.IsSuccessStatusCode)
                {
                    _logger.LogWarning("WhatsApp media upload failed for company {CompanyId}: {StatusCode} {Body}", company.Id, uploaded.StatusCode, uploadedBody);
                    // The file is labelled a PDF in this message whatever mimeType was passed.
                    return new WhatsAppSendResult(false, ExtractErrorMessage(uploadedBody) ?? $"WhatsApp did not accept the PDF ({(int)uploaded.StatusCode}).");
                }

                using var uploadedDoc = JsonDocument.Parse(uploadedBody);
                // A success response without a string "id" leaves mediaId empty, which the check
                // below turns into a failure rather than sending a document with no id.
                mediaId = uploadedDoc.RootElement.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String
                    ? idEl.GetString() ?? string.Empty
                    : string.Empty;
                if (mediaId.Length == 0)
                {
                    return new WhatsAppSendResult(false, "WhatsApp did not return an id for the uploaded PDF.");
                }
            }

            // 2. Send it. The filename doubles as the title (and download name) of the
            //    attachment the customer sees.
            //    With a DocumentTemplateName configured this goes out through that approved template
            //    instead, the same way text messages outside the 24-hour window do.
            var delivery = WhatsAppDeliverySettings.Parse(company.WhatsappDeliveryJson);
            var templateName = delivery.DocumentTemplateName;

            var body = string.IsNullOrWhiteSpace(templateName)
                ? JsonSerializer.Serialize(new
                {
                    messaging_product = "whatsapp",
                    to = toPhoneE164,
                    type = "document",
                    document = string.IsNullOrWhiteSpace(caption)
                        ? (object)new { id = mediaId, filename = fileName }
                        : new { id = mediaId, filename = fileName, caption }
                })
                : TemplateBody(
                    toPhoneE164,
                    templateName,
                    delivery.Language,
                    header: new { type = "document", document = new { id = mediaId, filename = fileName } },
                    bodyText: WhatsAppDeliverySettings.TemplateParameter(caption ?? fileName));

            using var request = new HttpRequestMessage(HttpMethod.Post, $"{GraphBaseUrl}/{GraphApiVersion}/{phoneNumberId}/messages");
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            request.Headers.Add("Authorization", $"Bearer {accessToken}");

            using var response = await client.SendAsync(request, ct);
            var responseBody = await response.Content.ReadAsStringAsync(ct);

            if (response.IsSuccessStatusCode)
            {
                return new WhatsAppSendResult(true, null, MessageId: MessageIdOf(responseBody), ViaTemplate: !string.IsNullOrWhiteSpace(templateName));
            }

            _logger.LogWarning("WhatsApp document send failed for company {CompanyId}: {StatusCode} {Body}", company.Id, response.StatusCode, responseBody);
            return new WhatsAppSendResult(false, ExtractErrorMessage(responseBody) ?? $"The WhatsApp API rejected this document ({(int)response.StatusCode}).");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "WhatsApp document send threw an exception for company {CompanyId}", company.Id);
            return new WhatsAppSendResult(false, "Could not reach the WhatsApp API.");
        }
    }

    /// <summary>
    /// Builds a pre-approved-template ("type": "template") message body with an optional header
    /// parameter and a single body text parameter.
    /// </summary>
    public static string TemplateBody(string to, string templateName, string language, object? header, string bodyText)
    {
        // The header component comes first and body second, the order Meta templates expect; only
        // one body parameter ({{1}}) is ever filled in.
        var components = new List<object>();
        if (header != null)
        {
            components.Add(new { type = "header", parameters = new[] { header } });
        }
        components.Add(new { type = "body", parameters = new[] { new { type = "text", text = bodyText } } });

        return JsonSerializer.Serialize(new
        {
            messaging_product = "whatsapp",
            to,
            type = "template",
            template = new
            {
                name = templateName.Trim(),
                language = new { code = language },
                components
            }
        });
    }

    /// <summary>
    /// Returns the first message id from a send response, or null when the body is not JSON or has
    /// no such id; it never throws on a bad body.
    /// </summary>
    public static string? MessageIdOf(string responseBody)
    {
        try
        {
            using var doc = JsonDocument.Parse(responseBody);
            // Each check guards the next: a missing, non-array or empty "messages" array, or a
            // non-string id, all give null.
            if (doc.RootElement.TryGetProperty("messages", out var messages)
                && messages.ValueKind == JsonValueKind.Array
                && messages.GetArrayLength() > 0
                && messages[0].TryGetProperty("id", out var id)
                && id.ValueKind == JsonValueKind.String)
            {
                return id.GetString();
            }
        }
        catch (JsonException)
        {
        }

        return null;
    }

    /// <summary>
    /// Returns a reason taken from a Meta error body, or null when the body is not JSON or has no
    /// "error" object, so callers can fall back to their own text.
    /// </summary>
    public static string? ExtractErrorMessage(string responseBody)
    {
        try
        {
            using var doc = JsonDocument.Parse(responseBody);
            if (doc.RootElement.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object)
            {
                var metaMessage = error.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String
                    ? m.GetString()
                    : null;

                // Meta's raw message for the common failure modes (24-hour window closed,
                // template not approved, bad number) is terse - Reason() maps the well-known
                // ones to something actionable.
                if (error.TryGetProperty("code", out var code) && code.TryGetInt32(out var codeValue))
                {
                    var friendly = WhatsAppStatus.Reason(codeValue);
                    // Reason(null) is the generic fallback text; any code mapping to that same
                    // text counts as unknown, and Meta's own message is used instead.
                    if (friendly != WhatsAppStatus.Reason(null))
                    {
                        return friendly;
                    }
                }

                // Can be null when the error object has no string "message", which sends the
                // caller to its status-code text.
                return metaMessage;
            }
        }
        catch (JsonException)
        {
        }

        return null;
    }
}
