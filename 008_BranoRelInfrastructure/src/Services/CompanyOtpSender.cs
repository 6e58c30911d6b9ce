using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;

namespace BranoRel.Infrastructure.Services;

/// <summary>
/// Sends login or 2FA codes by SMS to a company's own SMS provider - the account the company set
/// up for itself under Settings › SMS and WhatsApp Configuration. Each provider's HTTP API is
/// small, so this talks to it directly rather than through a vendor SDK.
/// When the company has set up WhatsApp, codes that could not go by SMS are sent there instead.
/// </summary>
public sealed class CompanyOtpSender : IOtpSender, ISmsTextSender
{
    private readonly IHttpClientFactory _http;
    private readonly IWhatsAppNotificationSender _whatsApp;
    private readonly IConfiguration _configuration;
    private readonly ILogger<CompanyOtpSender> _log;

    public CompanyOtpSender(IHttpClientFactory http, IWhatsAppNotificationSender whatsApp, IConfiguration configuration, ILogger<CompanyOtpSender> log)
    {
        _http = http;
        _whatsApp = whatsApp;
        _configuration = configuration;
        _log = log;
    }

    /// <summary>A provider's address with its scheme and host replaced by <c>Sms:BaseUrl</c>, when set.</summary>
    private string At(string url)
        => _configuration["Sms:BaseUrl"] is { Length: > 0 } baseUrl
            ? baseUrl.TrimEnd('/') + new Uri(url).PathAndQuery
            : url;

    /// <summary>
    /// Null becomes empty, and the name is trimmed, lower-cased and stripped of spaces, so "Fast 2
    /// SMS" and " MSG91" match as "fast2sms" and "msg91". An empty name matches no provider.
    /// </summary>
    private static string Provider(Company c)
        => (c.SmsProviderName ?? string.Empty).Trim().ToLowerInvariant().Replace(" ", string.Empty);

    /// <summary>True when the configured SMS provider has a send we support, and a key to use it.</summary>
    private static bool SmsSupported(Company c) =>
        !string.IsNullOrWhiteSpace(c.SmsApiKey)
        && Provider(c) is "fast2sms" or "textlocal" or "msg91" or "twilio";

    /// <summary>The company has opted into WhatsApp only when it has both the key and the phone-number id.</summary>
    private static bool WhatsAppReady(Company c) =>
        !string.IsNullOrWhiteSpace(c.WhatsappApiKey) && !string.IsNullOrWhiteSpace(c.WhatsappPhoneNumberId);

    /// <summary>
    /// Checks SMS first and WhatsApp second, the same order SendAsync tries them, so the message
    /// names the channel a code would actually use.
    /// </summary>
    public (bool IsConfigured, string Message) Describe(Company company)
    {
        if (SmsSupported(company))
        {
            return (true, "Codes go by SMS through " + company.SmsProviderName!.Trim() + ".");
        }
        if (WhatsAppReady(company))
        {
            return (true, "Codes go by WhatsApp (Meta Cloud API).");
        }
        // Tell them exactly why nothing can be sent.
        if (!string.IsNullOrWhiteSpace(company.SmsProviderName))
        {
            return (false, "SMS provider '" + company.SmsProviderName!.Trim() + "' is not supported for codes - use Fast2SMS, Textlocal, MSG91 or Twilio, or set up WhatsApp (Company › SMS & WhatsApp).");
        }
        return (false, "No SMS or WhatsApp account is set up - add one under Company › SMS & WhatsApp to send codes (Fast2SMS, Textlocal, MSG91, Twilio or WhatsApp).");
    }

    public async Task<OtpSendResult> SendAsync(Company company, string mobile10, string message, string otp, CancellationToken ct)
    {
        // Only a bare 10-digit number passes. A number with a country code or a leading zero, such
        // as "919876543210", is refused before any provider is contacted. Each send adds the "91"
        // prefix itself.
        if (mobile10.Length != 10 || !mobile10.All(char.IsDigit))
        {
            return OtpSendResult.Failed("the mobile number is not a 10-digit number.");
        }

        // Stays null when SMS was never attempted, so a later failure falls back to the setup
        // explanation from Describe.
        string? smsError = null;

        if (SmsSupported(company))
        {
            // SMS always goes first. WhatsApp is used only when SMS is not set up or this attempt
            // returned an error.
            smsError = await SendSmsAsync(company, mobile10, message, otp, ct);
            if (smsError is null)
            {
                return OtpSendResult.Sent("SMS");
            }
        }

        // WhatsApp is the alternative when the company has set it up; otherwise an SMS failure is the answer.
        if (WhatsAppReady(company))
        {
            // The WhatsApp sender gets the number with its country code.
            WhatsAppSendResult wa = await _whatsApp.SendAsync(company, "91" + mobile10, message, ct);
            if (wa.Success)
            {
                return OtpSendResult.Sent("WhatsApp");
            }
            // When both channels failed, both reasons are joined, e.g. "SMS: <sms reason>
            // WhatsApp: <whatsapp reason>". When SMS was never tried, only the WhatsApp reason is
            // given.
            return OtpSendResult.Failed((smsError is not null ? "SMS: " + smsError + " WhatsApp: " : string.Empty) + (wa.ErrorMessage ?? "WhatsApp did not accept the message."));
        }

        // Reached when WhatsApp is not set up. A real SMS error is reported ahead of the generic
        // setup message.
        return OtpSendResult.Failed(smsError ?? Describe(company).Message);
    }

    // ------------------------------------------------------------------ general SMS (bills, statements)

    /// <summary>True when the stored SMS provider can carry arbitrary text.
    /// MSG91 is OTP-only - it sends its pre-approved OTP template, which takes the code as a
    /// template variable, so an ad-hoc sentence cannot be carried and we report it as such rather
    /// than failing at send time.</summary>
    public (bool IsConfigured, string Message) DescribeTextSms(Company company)
    {
        // Both the key and the provider name are needed before the provider is even looked at.
        if (string.IsNullOrWhiteSpace(company.SmsApiKey) || string.IsNullOrWhiteSpace(company.SmsProviderName))
        {
            return (false, "No SMS account is set up - add Fast2SMS, Textlocal or Twilio under Settings › SMS and WhatsApp Configuration.");
        }
        return Provider(company) switch
        {
            "fast2sms" or "textlocal" or "twilio" => (true, "Sent by SMS through " + company.SmsProviderName!.Trim() + "."),
            "msg91" => (false, "MSG91 is set up for login codes only (its OTP template) - bills and statements need Fast2SMS, Textlocal or Twilio, or WhatsApp."),
            _ => (false, "SMS provider '" + company.SmsProviderName!.Trim() + "' is not supported - use Fast2SMS, Textlocal or Twilio."),
        };
    }

    /// <summary>Sends a plain-text message through the company's own SMS account.</summary>
    public async Task<OtpSendResult> SendTextAsync(Company company, string mobile10, string message, CancellationToken ct)
    {
        if (mobile10.Length != 10 || !mobile10.All(char.IsDigit))
        {
            return OtpSendResult.Failed("the mobile number is not a 10-digit number.");
        }
        // This check keeps MSG91 and unknown providers out before SendSmsAsync is called, so the
        // send below always has a provider that can carry text.
        var (supported, description) = DescribeTextSms(company);
        if (!supported)
        {
            return OtpSendResult.Failed(description);
        }
        // A null otp marks this as ordinary text. The MSG91 branch refuses it.
        string? error = await SendSmsAsync(company, mobile10, message, otp: null, ct);
        return error is null ? OtpSendResult.Sent("SMS") : OtpSendResult.Failed(error);
    }

    /// <summary>Sends one plain-text SMS with the company's own account. Returns null on success, so
    /// callers can tell whether WhatsApp is still worth trying (see <see cref="SendAsync"/>).</summary>
    private async Task<string?> SendSmsAsync(Company c, string mobile10, string message, string? otp, CancellationToken ct)
    {
        // Callers reach this only after SmsSupported or DescribeTextSms has checked that the key
        // is not blank, so the null-forgiving operator holds.
        string key = c.SmsApiKey!.Trim();
        string? sender = c.SmsSenderId?.Trim();

        try
        {
            using HttpClient client = _http.CreateClient("OtpSms");
            // A timeout surfaces as a cancellation not caused by ct. The catch filter below
            // therefore turns it into an "could not reach" error instead of letting it propagate.
            client.Timeout = TimeSpan.FromSeconds(20);

            HttpRequestMessage request;
            switch (Provider(c))
            {
                case "fast2sms":
                    // Fast2SMS quick route (q); the API key goes in the authorization header.
                    request = new HttpRequestMessage(HttpMethod.Post, At("https://www.fast2sms.com/dev/bulkV2"))
                    {
                        Content = new StringContent(JsonSerializer.Serialize(new
                        {
                            route = "q",
                            message,
                            flash = 0,
                            numbers = mobile10
                        }), Encoding.UTF8, "application/json"),
                    };
                    // Added without validation so the key is sent exactly as stored, with no
                    // header-format parsing.
                    request.Headers.TryAddWithoutValidation("authorization", key);
                    break;

                case "textlocal":
                    request = new HttpRequestMessage(HttpMethod.Post, At("https://api.textlocal.in/send/"))
                    {
                        Content = new FormUrlEncodedContent(new Dictionary<string, string>
                        {
                            ["apikey"] = key,
                            ["numbers"] = "91" + mobile10,
                            ["sender"] = string.IsNullOrWhiteSpace(sender) ? "TXTLCL" : sender!,
                            ["message"] = message,
                        }),
                    };
                    break;

                case "msg91":
                    // The OTP API sends the code against a pre-approved template, which suits a login
                    // code and nothing else - so for a bill or a statement we say so plainly.
                    if (otp is null)
                    {
                        return "MSG91 sends only its OTP template - use Fast2SMS, Textlocal or Twilio for bills.";
                    }
                    if (string.IsNullOrWhiteSpace(sender))
                    {
                        return "MSG91 needs the OTP template ID in the Sender ID field.";
                    }
                    // MSG91 takes all its parameters in the query string. Only the template ID is
                    // escaped, and the request body is an empty JSON object.
                    request = new HttpRequestMessage(HttpMethod.Post,
                        At("https://control.msg91.com/api/v5/otp?template_id=" + Uri.EscapeDataString(sender!)
                        + "&mobile=91" + mobile10 + "&otp=" + otp));
                    request.Headers.TryAddWithoutValidation("authkey", key);
                    request.Content = new StringContent("{}", Encoding.UTF8, "application/json");
                    break;

                case "twilio":
                    // The API key holds "AccountSID:AuthToken"; the sending number is the Sender ID.
                    var sid = key.Split(':', 2);
                    if (sid.Length != 2)
                    {
                        return "Twilio needs the API key as AccountSID:AuthToken.";
                    }
                    if (string.IsNullOrWhiteSpace(sender))
                    {
                        return "Twilio needs the sending number in the Sender ID field.";
                    }
                    request = new HttpRequestMessage(HttpMethod.Post,
                        At("https://api.twilio.com/2010-04-01/Accounts/" + Uri.EscapeDataString(sid[0]) + "/Messages.json"))
                    {
                        Content = new FormUrlEncodedContent(new Dictionary<string, string>
                        {
                            ["To"] = "+91" + mobile10,
                            ["From"] = sender!,
                            ["Body"] = message,
                        }),
                    };
                    // Basic authentication over the SID and the token, base64 of "SID:Token".
                    request.Headers.Authorization = new AuthenticationHeaderValue(
                        "Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(sid[0] + ":" + sid[1])));
                    break;

                default:
                    return "this SMS provider is not supported for codes.";
            }

            // Disposes the request and its content on every path. The early returns above all
            // happen before any request is built.
            using (request)
            {
                using HttpResponseMessage response = await client.SendAsync(request, ct);
                string body = await response.Content.ReadAsStringAsync(ct);

                // These providers return HTTP 200 with {"return":false} or {"type":"error"} when the
                // SMS was not sent, so the status code alone says nothing.
                if (!response.IsSuccessStatusCode || LooksFailed(body))
                {
                    _log.LogWarning("OTP SMS via {Provider} failed for company {CompanyId}: {Status} {Body}",
                        c.SmsProviderName, c.Id, (int)response.StatusCode, body);
                    // Shows the provider's reply, shortened, so the company can see why the SMS
                    // was refused.
                    return c.SmsProviderName!.Trim() + " refused the SMS (" + (int)response.StatusCode + "): " + Shorten(body);
                }
                return null;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _log.LogWarning(ex, "OTP SMS via {Provider} threw for company {CompanyId}", c.SmsProviderName, c.Id);
            return "could not reach " + c.SmsProviderName!.Trim() + " - check the internet connection.";
        }
    }

    /// <summary>Whether a provider that signals failure with an error body actually has.</summary>
    private static bool LooksFailed(string body)
    {
        // Reports failure only on an explicit error marker. Any other JSON, including an array or
        // a plain value, counts as success.
        try
        {
            using JsonDocument doc = JsonDocument.Parse(body);
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }
            // Fast2SMS and Textlocal answer {"return": true/false, ...}.
            if (root.TryGetProperty("return", out JsonElement ret) && ret.ValueKind == JsonValueKind.False)
            {
                return true;
            }
            // A "status" of "failure" or "error" means the message was not sent.
            if (root.TryGetProperty("status", out JsonElement status) && status.ValueKind == JsonValueKind.String
                && status.GetString() is "failure" or "error")
            {
                return true;
            }
            // MSG91's OTP API answers {"type":"error"} when it refuses the request.
            if (root.TryGetProperty("type", out JsonElement type) && type.ValueKind == JsonValueKind.String
                && type.GetString() == "error")
            {
                return true;
            }
        }
        catch (JsonException)
        {
            // Not JSON - trust the status code.
        }
        return false;
    }

    /// <summary>
    /// Newlines become spaces and the text is capped at 160 characters: a 500-character body comes
    /// back as its first 160 characters plus "...".
    /// </summary>
    private static string Shorten(string s)
    {
        s = s.Replace('\n', ' ').Trim();
        return s.Length <= 160 ? s : s[..160] + "...";
    }
}
