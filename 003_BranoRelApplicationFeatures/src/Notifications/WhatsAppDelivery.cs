using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BranoRel.Application.Features.Notifications;

/// <summary>What the WhatsApp Sender does with a send - kept as JSON in <c>SmsSettings.WhatsappSettingsJson</c> so adding a field needs no
/// migration.</summary>
public sealed record WhatsAppDeliverySettings
{
    /// <summary>
    /// Camel-case names must match what Parse reads back; null fields are left out of the stored
    /// JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    public string? TextTemplateName { get; init; }
    public string? DocumentTemplateName { get; init; }
    public string? TemplateLanguage { get; init; }
    public string? WebhookVerifyToken { get; init; }
    public string? AppSecret { get; init; }

    /// <summary>Reading the stored JSON back. Missing or corrupt just means defaults - a send must never throw over it.</summary>
    public static WhatsAppDeliverySettings Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new WhatsAppDeliverySettings();
        // The literal JSON "null" deserialises to null, which also falls back to defaults.
        try { return JsonSerializer.Deserialize<WhatsAppDeliverySettings>(json, Json) ?? new WhatsAppDeliverySettings(); }
        catch (JsonException) { return new WhatsAppDeliverySettings(); }
    }

    public string? ToJson()
    {
        // The with-copy leaves this instance unchanged; only the serialised form is trimmed.
        var clean = this with
        {
            TextTemplateName = Clean(TextTemplateName),
            DocumentTemplateName = Clean(DocumentTemplateName),
            TemplateLanguage = Clean(TemplateLanguage),
            WebhookVerifyToken = Clean(WebhookVerifyToken),
            AppSecret = Clean(AppSecret),
        };
        // Settings that are empty once cleaned give null, so nothing is stored. Record equality
        // compares every property, so a whitespace-only field counts as unset.
        return clean == new WhatsAppDeliverySettings() ? null : JsonSerializer.Serialize(clean, Json);
    }

    /// <summary>The language the template is approved in. English is what every Meta starter template is, so it is the default.</summary>
    public string Language => string.IsNullOrWhiteSpace(TemplateLanguage) ? "en" : TemplateLanguage.Trim();

    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>Meta refuses template parameters that contain a line break, a tab or four spaces in a row. The body is one line anyway, but a
    /// loan or order number carried from the user could, so every parameter goes through here.</summary>
    public static string TemplateParameter(string? text, int max = 1000)
    {
        // Any run of CR/LF becomes one separator, so "a\r\n\r\nb" gives "a · b" rather than
        // several separators.
        var t = Regex.Replace(text ?? string.Empty, @"[\r\n]+", " · ");
        // Runs of two or more spaces or tabs collapse to one space, and any single tab left is
        // replaced, so no tab or four spaces in a row remain.
        t = Regex.Replace(t, @"[\t ]{2,}", " ").Replace('\t', ' ').Trim();
        // Cut to max-1 characters plus the ellipsis, so the result is exactly max long. Example:
        // 1005 characters with max 1000 becomes 999 + "…". A max below 1 throws here.
        if (t.Length > max) t = t[..(max - 1)] + "…";
        // An empty or all-whitespace value becomes "-" so the parameter is never empty.
        return t.Length == 0 ? "-" : t;
    }
}

/// <summary>
/// What WhatsApp says happened to a message. The webhook carries "sent", "delivered", "read" or "failed", we keep one word for the failed
/// ones in <c>SmsMessage.Status</c> - <see cref="Reason"/> is where the plain-language explanation lives.
/// </summary>
public static class WhatsAppStatus
{
    public const string Accepted = "accepted";
    public const string Sent = "sent";
    public const string Delivered = "delivered";
    public const string Read = "read";
    public const string Failed = "failed";

    /// <summary>
    /// The position in this array is the rank Replaces compares; Failed is left out because it is
    /// handled before the comparison.
    /// </summary>
    private static readonly string[] Order = { Accepted, Sent, Delivered, Read };

    /// <summary>The upstream statuses arrive in whatever order the network felt like. "Failed" is terminal so nothing overwrites it, and a
    /// status we already have never moves backwards.</summary>
    public static bool Replaces(string current, string incoming)
    {
        // Failed never gives way, even to a later "delivered", so a failure report can't be lost
        // to a late success.
        if (current == Failed) return false;
        if (incoming == Failed) return true;
        // A status not in Order has index -1, so an unknown incoming value never replaces
        // anything, while any known status replaces an unknown current one. Example: current
        // "sent" (1), incoming "delivered" (2) replaces; incoming "sent" over "read" (3) does not.
        return Array.IndexOf(Order, incoming) > Array.IndexOf(Order, current);
    }

    /// <summary>The errors we are asked about all the time, in customer language - the raw Meta message is the fallback when we don't know the code.</summary>
    public static string Reason(int? code, string? fallback = null) => code switch
    {
        131047 => "The customer has not messaged your WhatsApp number in the last 24 hours, so WhatsApp only delivers an approved template message. "
                  + "Set your approved templates under Settings > SMS and WhatsApp, or send it from your own WhatsApp.",
        131026 => "This number cannot receive it - it may not be on WhatsApp, or it uses an old WhatsApp version.",
        131049 or 131050 => "WhatsApp did not deliver it: the customer has limited or stopped messages from businesses.",
        131030 => "This number is not on your WhatsApp test account's allowed list. Add it in the Meta app, or use your live number.",
        131031 => "Your WhatsApp Business account is locked. Check it in Meta Business Suite.",
        131042 => "WhatsApp refused it because of a payment problem on your WhatsApp Business account.",
        131056 => "Too many messages to this number in a short time. Try again in a minute.",
        132000 or 132001 or 132005 or 132007 or 132012 or 132015 or 132016 =>
            "The approved template does not match what was sent (name, language or its {{1}} variable). Check the template name and language under Settings > SMS and WhatsApp.",
        368 or 131048 => "WhatsApp has limited your number for now because of quality or spam reports.",
        _ => string.IsNullOrWhiteSpace(fallback) ? "WhatsApp could not deliver it." : $"WhatsApp could not deliver it: {fallback}",
    };
}

/// <summary>One status from Meta's webhook, already reduced to the one message we sent.</summary>
public sealed record WhatsAppStatusReport(string MessageId, string Status, int? ErrorCode, string? ErrorTitle, string? RecipientPhone);

/// <summary>Pulls the signature check and the per-message statuses out of an incoming Meta webhook request.</summary>
public static class WhatsAppWebhook
{
    /// <summary>Meta signs the raw body with the app's App Secret and sends <c>X-Hub-Signature-256: sha256=&lt;hex&gt;</c>. Hashing a re-serialised body
    /// instead of the raw one would never match, hence the raw string being required.</summary>
    public static bool SignatureIsValid(string? appSecret, string rawBody, string? signatureHeader)
    {
        if (string.IsNullOrWhiteSpace(appSecret) || string.IsNullOrWhiteSpace(signatureHeader)) return false;
        if (!signatureHeader.StartsWith("sha256=", StringComparison.OrdinalIgnoreCase)) return false;

        byte[] expected;
        // A hex string of odd length or with non-hex characters throws FormatException, which is
        // treated as a bad signature rather than an error. Trim allows stray whitespace after the
        // hex.
        try { expected = Convert.FromHexString(signatureHeader["sha256=".Length..].Trim()); }
        catch (FormatException) { return false; }

        // The secret is trimmed before it becomes the HMAC key, so a value pasted with surrounding
        // spaces still verifies.
        var keyBytes = Encoding.UTF8.GetBytes(appSecret.Trim());
        var computed = HMACSHA256.HashData(keyBytes, Encoding.UTF8.GetBytes(rawBody));
        // Length is checked first because FixedTimeEquals returns false at once on differing
        // lengths; a truncated hex value, such as a SHA-1 digest, is rejected the same way.
        return expected.Length == computed.Length && CryptographicOperations.FixedTimeEquals(expected, computed);
    }

    /// <summary>The <c>entry[].changes[].value.statuses[]</c> of the payload. Anything else - messages, partner events - is ignored
    /// because we only send.</summary>
    public static IReadOnlyList<WhatsAppStatusReport> StatusReports(string rawBody)
    {
        var reports = new List<WhatsAppStatusReport>();
        JsonDocument doc;
        // Malformed bodies give an empty list instead of throwing, so the webhook caller can still
        // answer.
        try { doc = JsonDocument.Parse(rawBody); }
        catch (JsonException) { return reports; }

        // JsonDocument holds pooled buffers; it is disposed once the reports, which hold only
        // copied strings, are built.
        using (doc)
        {
            if (!doc.RootElement.TryGetProperty("entry", out var entries) || entries.ValueKind != JsonValueKind.Array) return reports;
            foreach (var entry in entries.EnumerateArray())
            {
                if (!entry.TryGetProperty("changes", out var changes) || changes.ValueKind != JsonValueKind.Array) continue;
                foreach (var change in changes.EnumerateArray())
                {
                    if (!change.TryGetProperty("value", out var value) || !value.TryGetProperty("statuses", out var statuses) || statuses.ValueKind != JsonValueKind.Array) continue;
                    foreach (var status in statuses.EnumerateArray())
                    {
                        var id = Str(status, "id");
                        var state = Str(status, "status")?.ToLowerInvariant();
                        // Statuses without an id or outside the four webhook values are skipped;
                        // the status is lower-cased first, so "DELIVERED" is accepted.
                        if (string.IsNullOrEmpty(id) || state is not ("sent" or "delivered" or "read" or "failed")) continue;

                        int? code = null; string? reason = null;
                        // Only the first error is reported. A code that is not a 32-bit integer
                        // leaves ErrorCode null while the title is still kept.
                        if (status.TryGetProperty("errors", out var errors) && errors.ValueKind == JsonValueKind.Array && errors.GetArrayLength() > 0)
                        {
                            var first = errors[0];
                            if (first.TryGetProperty("code", out var c) && c.TryGetInt32(out var parsed)) code = parsed;
                            // "title" is preferred and "message" used only when no string title
                            // exists.
                            reason = Str(first, "title") ?? Str(first, "message");
                        }
                        reports.Add(new WhatsAppStatusReport(id, state, code, reason, Str(status, "recipient_id")));
                    }
                }
            }
        }
        return reports;
    }

    /// <summary>
    /// Returns null for a missing or non-string property, so a numeric id counts as absent.
    /// </summary>
    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}

/// <summary>What WhatsApp last reported for one sent message.</summary>
public sealed record WhatsAppMessageStatusDto(
    string MessageId,
    string Status,
    int? ErrorCode,
    string? Reason,
    DateTimeOffset UpdatedAt,
    bool DeliveryReportsOn);

/// <summary>What the credential-free parts of the WhatsApp settings look like to the page - the webhook address and whether a secret is stored.</summary>
public sealed record WhatsAppDeliverySettingsDto(string? TextTemplateName, string? DocumentTemplateName, string? TemplateLanguage, string? WebhookVerifyToken, bool HasAppSecret, string WebhookPath);
