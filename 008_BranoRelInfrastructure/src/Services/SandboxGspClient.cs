using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using BranoRel.Shared.Security;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace BranoRel.Infrastructure.Services;

/// <summary>
/// Real GSP implementation backed by Sandbox.co.in. Covers the e-Invoice API (generate, get by IRN, cancel, and
/// e-Way Bill generation for an IRN), the standalone e-Way Bill API (generate, cancel) and the GSTR OTP login.
/// Auth is layered: the GSP API Key/Secret obtain a Sandbox.co.in access token, and each government module
/// (e-Invoice, e-Way Bill) has its own tax-payer session obtained via its own /authenticate endpoint with the
/// government-portal username/password created by the company. Each token is cached separately per company and
/// environment, using the response's own "expiry" where the provider reports one. CallEInvoiceApiAsync evicts the
/// cached e-Invoice session on error codes 1005, 1010 and 1012 so the next request re-authenticates.
/// Request bodies for invoice/e-Way Bill generation are built by the caller as raw JSON strings.
/// </summary>
public class SandboxGspClient : IGspClient
{
    private const string SandboxTokenCachePrefix = "gsp:sandbox-token:";
    private const string EInvoiceSessionCachePrefix = "gsp:einvoice-session:";
    private const string EWayBillSessionCachePrefix = "gsp:ewaybill-session:";
    private const string GstrSessionCachePrefix = "gsp:gstr-session:";
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ICacheService _cache;
    private readonly IConfiguration _configuration;
    private readonly ILogger<SandboxGspClient> _logger;

    public SandboxGspClient(IHttpClientFactory httpClientFactory, ICacheService cache, IConfiguration configuration, ILogger<SandboxGspClient> logger)
    {
        _httpClientFactory = httpClientFactory;
        _cache = cache;
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// <c>Gsp:BaseUrl</c> when set, for both environments; otherwise the Production environment maps to
    /// the production host, and every other value maps to the test host.
    /// </summary>
    private string BaseUrl(Company company)
        => _configuration["Gsp:BaseUrl"] is { Length: > 0 } url
            ? url.TrimEnd('/')
            : company.GstFilingEnvironment == GstFilingEnvironment.Production
                ? "https://api.sandbox.co.in"
                : "https://test-api.sandbox.co.in";

    private static (string GspApiKey, string GspApiSecret) RequireGspCredentials(Company company)
    {
        var key = company.GspApiKey;
        // Decrypt runs before the blank check, so a value that decrypts to whitespace is treated
        // the same as an unset one.
        var secret = SecretEncryptor.Decrypt(company.GspApiSecret);
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(secret))
            throw new ConflictException("GST e-Filing isn't configured yet. Enter your GSP API Key and Secret under Settings > GST e-Filing.");
        return (key, secret);
    }

    private static (string Username, string Password) RequireEInvoiceCredentials(Company company)
    {
        var username = company.EInvoiceUsername;
        var password = SecretEncryptor.Decrypt(company.EInvoicePassword);
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            throw new ConflictException("e-Invoice isn't configured yet. Enter the username/password created on the e-Invoice (NIC) portal under Settings > GST e-Filing.");
        return (username, password);
    }

    private static (string Username, string Password) RequireEWayBillCredentials(Company company)
    {
        var username = company.EWayBillUsername;
        var password = SecretEncryptor.Decrypt(company.EWayBillPassword);
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            throw new ConflictException("e-Way Bill isn't configured yet. Enter the username/password created on the e-Way Bill (NIC) portal under Settings > GST e-Filing.");
        return (username, password);
    }

    private static string RequireGstin(Company company)
    {
        if (string.IsNullOrWhiteSpace(company.Gstin))
            throw new ConflictException("This company has no GSTIN on file - set it under Settings > Statutory Details before using GST e-Filing.");
        // The null-forgiving operator is sound because the whitespace check above has already
        // thrown for null.
        return company.Gstin!;
    }

    /// <summary>The first token in the chain - proves who's allowed to call Sandbox.co.in at all (API key/secret ->
    /// access_token). Every module's own /authenticate endpoint needs this token as its own `authorization` header
    /// (see GetEInvoiceSessionAsync/GetEWayBillSessionAsync).</summary>
    private async Task<string> GetSandboxTokenAsync(Company company, CancellationToken ct)
    {
        var (apiKey, apiSecret) = RequireGspCredentials(company);
        // The environment is part of the key, so switching a company between Live and test never
        // reuses a token issued by the other host.
        var cacheKey = $"{SandboxTokenCachePrefix}{company.Id}:{company.GstFilingEnvironment}";
        var cached = await _cache.GetAsync<string>(cacheKey, ct);
        if (!string.IsNullOrEmpty(cached)) return cached;

        // The named client "GspClient" carries any configuration registered for it. Disposing a
        // factory-made client leaves the pooled handler in place.
        using var client = _httpClientFactory.CreateClient("GspClient");
        using var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl(company) + "/authenticate");
        request.Headers.Add("x-api-key", apiKey);
        request.Headers.Add("x-api-secret", apiSecret);
        request.Headers.Add("x-api-version", "1.0.0");
        request.Headers.Add("accept", "application/json");
        using var response = await client.SendAsync(request, ct);
        var json = await response.Content.ReadAsStringAsync(ct);
        // JsonDocument.Parse throws JsonException on an empty or non-JSON body, such as an HTML
        // gateway error, before any check below runs.
        using var doc = JsonDocument.Parse(json);
        // The status code and the body shape are both checked. A 2xx response without
        // data.access_token as a string still counts as failure.
        if (!response.IsSuccessStatusCode || !doc.RootElement.TryGetProperty("data", out var data) ||
            !data.TryGetProperty("access_token", out var tokenEl) || tokenEl.ValueKind != JsonValueKind.String)
        {
            _logger.LogWarning("Sandbox authenticate failed for company {CompanyId}: {Body}", company.Id, json);
            throw new GspApiException("Could not authenticate with the GSP (Sandbox.co.in) - check the GSP API Key/Secret under Settings > GST e-Filing.");
        }

        var token = tokenEl.GetString()!;
        // 24h actual lifetime - cached a little short of that to leave buffer.
        await _cache.SetAsync(cacheKey, token, TimeSpan.FromHours(23), ct);
        return token;
    }

    /// <summary>The second token in the chain - tax-payer e-Invoice (NIC)-level session, obtained with the
    /// government-portal username/password the company created for their e-Invoice account
    /// (POST .../gst/compliance/e-invoice/tax-payer/authenticate?force=false). The authorization header is the
    /// Sandbox.co.in token above, x-api-key is the GSP API Key. Body is {username, password, gstin} - we always send
    /// the company's own GSTIN. data.expiry is a unix-ms number; without it the session is cached for 6 hours.</summary>
    private async Task<string> GetEInvoiceSessionAsync(Company company, CancellationToken ct)
    {
        var cacheKey = $"{EInvoiceSessionCachePrefix}{company.Id}:{company.GstFilingEnvironment}";
        var cached = await _cache.GetAsync<string>(cacheKey, ct);
        // An empty cached string counts as a miss, so it triggers a fresh authentication.
        if (!string.IsNullOrEmpty(cached)) return cached;

        // Order matters: the outer token is fetched, or served from cache, before the module
        // credentials are checked, so missing GSP credentials fail first with their own message.
        var sandboxToken = await GetSandboxTokenAsync(company, ct);
        var (apiKey, _) = RequireGspCredentials(company);
        var (username, password) = RequireEInvoiceCredentials(company);
        var gstin = RequireGstin(company);

        var body = new JsonObject { ["username"] = username, ["password"] = password, ["gstin"] = gstin };

        using var client = _httpClientFactory.CreateClient("GspClient");
        // force=false is part of the path sent to the portal. The e-Way Bill authenticate call
        // below sends no such parameter and no x-api-version header.
        using var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl(company) + "/gst/compliance/e-invoice/tax-payer/authenticate?force=false")
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        request.Headers.Add("authorization", sandboxToken);
        request.Headers.Add("x-api-key", apiKey);
        request.Headers.Add("x-source", "primary");
        request.Headers.Add("x-api-version", "1.0.0");
        using var response = await client.SendAsync(request, ct);
        var json = await response.Content.ReadAsStringAsync(ct);
        using var doc = JsonDocument.Parse(json);
        // The HTTP status is not checked here. Success depends only on data.access_token, so a 2xx
        // without a token is still a failure, and an error status whose body carries a token is
        // accepted.
        if (!doc.RootElement.TryGetProperty("data", out var data))
            throw new GspApiException("Unexpected response authenticating with the e-Invoice portal.");

        if (data.TryGetProperty("access_token", out var tokenEl) && tokenEl.ValueKind == JsonValueKind.String)
        {
            var ttl = TimeSpan.FromHours(6);
            // expiry is a unix-ms number in this response.
            if (data.TryGetProperty("expiry", out var expiryEl) && expiryEl.TryGetInt64(out var expiryMs))
            {
                var expiresAt = DateTimeOffset.FromUnixTimeMilliseconds(expiryMs);
                // Five minutes are taken off so a cached session is dropped before the portal
                // rejects it. For example, an expiry 60 minutes away gives a 55-minute TTL. An
                // expiry under five minutes away, or already past, leaves the 6-hour default in
                // place.
                var remaining = expiresAt - DateTimeOffset.UtcNow - TimeSpan.FromMinutes(5);
                if (remaining > TimeSpan.Zero) ttl = remaining;
            }
            await _cache.SetAsync(cacheKey, tokenEl.GetString()!, ttl, ct);
            return tokenEl.GetString()!;
        }

        _logger.LogWarning("e-Invoice authenticate failed for company {CompanyId}: {Body}", company.Id, json);
        // ExtractEInvoiceError is reused for the authenticate response, since it shares the
        // ErrorDetails and error shapes.
        throw ExtractEInvoiceError(data, "Could not authenticate with the e-Invoice (NIC) portal.");
    }

    /// <summary>The third token in the chain - tax-payer e-Way Bill (NIC)-level session, same shape as
    /// GetEInvoiceSessionAsync but keyed off the e-Way Bill portal username/password the company entered for
    /// that account - nothing shares the e-Invoice-side session token or credentials.</summary>
    private async Task<string> GetEWayBillSessionAsync(Company company, CancellationToken ct)
    {
        var cacheKey = $"{EWayBillSessionCachePrefix}{company.Id}:{company.GstFilingEnvironment}";
        var cached = await _cache.GetAsync<string>(cacheKey, ct);
        if (!string.IsNullOrEmpty(cached)) return cached;

        var sandboxToken = await GetSandboxTokenAsync(company, ct);
        var (apiKey, _) = RequireGspCredentials(company);
        var (username, password) = RequireEWayBillCredentials(company);
        var gstin = RequireGstin(company);

        var body = new JsonObject { ["username"] = username, ["password"] = password, ["gstin"] = gstin };

        using var client = _httpClientFactory.CreateClient("GspClient");
        using var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl(company) + "/gst/compliance/e-way-bill/tax-payer/authenticate")
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        request.Headers.Add("authorization", sandboxToken);
        request.Headers.Add("x-api-key", apiKey);
        request.Headers.Add("x-source", "primary");
        using var response = await client.SendAsync(request, ct);
        var json = await response.Content.ReadAsStringAsync(ct);
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("data", out var data))
            throw new GspApiException("Unexpected response authenticating with the e-Way Bill portal.");

        if (data.TryGetProperty("access_token", out var tokenEl) && tokenEl.ValueKind == JsonValueKind.String)
        {
            var ttl = TimeSpan.FromHours(6);
            if (data.TryGetProperty("expiry", out var expiryEl) && expiryEl.TryGetInt64(out var expiryMs))
            {
                var expiresAt = DateTimeOffset.FromUnixTimeMilliseconds(expiryMs);
                // Same five-minute margin as the e-Invoice session. A near or past expiry falls
                // back to the 6-hour default rather than a zero or negative TTL.
                var remaining = expiresAt - DateTimeOffset.UtcNow - TimeSpan.FromMinutes(5);
                if (remaining > TimeSpan.Zero) ttl = remaining;
            }
            await _cache.SetAsync(cacheKey, tokenEl.GetString()!, ttl, ct);
            return tokenEl.GetString()!;
        }

        _logger.LogWarning("e-Way Bill authenticate failed for company {CompanyId}: {Body}", company.Id, json);
        // The e-Way Bill authenticate failure is read with the errorCodes shape, not the e-Invoice
        // one.
        throw ExtractEWayBillError(data, "Could not authenticate with the e-Way Bill (NIC) portal.");
    }

    /// <summary>An e-Invoice response's failure details come either in the standard data.ErrorDetails array or as
    /// data.error = {error_cd, message}; both are handled here.</summary>
    private static GspApiException ExtractEInvoiceError(JsonElement data, string fallbackMessage)
    {
        // An empty ErrorDetails array falls through to the data.error check, so an empty list
        // never produces an exception with no message.
        if (data.TryGetProperty("ErrorDetails", out var details) && details.ValueKind == JsonValueKind.Array && details.GetArrayLength() > 0)
        {
            var codes = new List<string>();
            var messages = new List<string>();
            foreach (var e in details.EnumerateArray())
            {
                // ToString is used because ErrorCode may arrive as a number or a string. Codes are
                // joined with commas, for example 2150 and 2172 become "2150,2172".
                if (e.TryGetProperty("ErrorCode", out var code)) codes.Add(code.ToString());
                if (e.TryGetProperty("ErrorMessage", out var msg)) messages.Add(msg.GetString() ?? "");
            }
            // Blank messages are dropped. If every message is blank, the fallback text is used
            // while the codes are still kept.
            var combined = string.Join("; ", messages.Where(m => !string.IsNullOrWhiteSpace(m)));
            return new GspApiException(combined.Length > 0 ? combined : fallbackMessage, string.Join(",", codes));
        }
        if (data.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object)
        {
            // GetString throws InvalidOperationException if error_cd is a number rather than a
            // string or null; only those two shapes are read here.
            string? errorCode = error.TryGetProperty("error_cd", out var c) ? c.GetString() : null;
            string message = (error.TryGetProperty("message", out var m) ? m.GetString() : null) ?? fallbackMessage;
            return new GspApiException(message, errorCode);
        }
        return new GspApiException(fallbackMessage);
    }

    /// <summary>Status may come back either as the number 1 or as the string "1" - both are handled here rather
    /// than a single ToString() check.</summary>
    private static bool IsEInvoiceSuccess(JsonElement data)
        => data.TryGetProperty("Status", out var el) && (
            (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var n) && n == 1) ||
            (el.ValueKind == JsonValueKind.String && el.GetString() == "1"));

    private static string? GetString(JsonElement obj, string name)
        => obj.TryGetProperty(name, out var el) && el.ValueKind is JsonValueKind.String or JsonValueKind.Number ? el.ToString() : null;

    /// <summary>Every e-Invoice endpoint this client needs except session authentication itself (GetEInvoiceSessionAsync,
    /// above) - generate, get-by-irn, cancel, e-Way Bill by IRN - shares the same base URL + session + headers shape;
    /// only method/path differ.</summary>
    private async Task<JsonElement> CallEInvoiceApiAsync(Company company, HttpMethod method, string path, JsonNode? body, CancellationToken ct)
    {
        var sessionToken = await GetEInvoiceSessionAsync(company, ct);
        var (apiKey, _) = RequireGspCredentials(company);
        using var client = _httpClientFactory.CreateClient("GspClient");
        using var request = new HttpRequestMessage(method, BaseUrl(company) + path);
        if (body is not null)
            request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        request.Headers.Add("authorization", sessionToken);
        request.Headers.Add("x-api-key", apiKey);
        request.Headers.Add("x-source", "primary");
        request.Headers.Add("x-api-version", "1.0.0");
        using var response = await client.SendAsync(request, ct);
        var json = await response.Content.ReadAsStringAsync(ct);
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("data", out var data))
            throw new GspApiException("Unexpected response from the e-Invoice (NIC) portal.");

        // Codes that mean the tax-payer e-Invoice session is no longer valid - 1005 ('Invalid token'), 1010 ('IP is not
        // whitelisted'), 1012 ('User not authenticated to perform this function'). The cached session is evicted so the
        // *next* request naturally re-authenticates.
        if (data.TryGetProperty("ErrorDetails", out var errorDetails) && errorDetails.ValueKind == JsonValueKind.Array && errorDetails.GetArrayLength() > 0)
        {
            // Only the first entry's code is checked; an eviction code in a later entry leaves the
            // cached session in place.
            var firstError = errorDetails[0];
            if (firstError.TryGetProperty("ErrorCode", out var errorCode))
            {
                var code = errorCode.ToString();
                // The key here must match GetEInvoiceSessionAsync's key exactly, prefix, company
                // id and environment, or the stale session would stay cached.
                if (code is "1005" or "1010" or "1012")
                    await _cache.RemoveAsync($"{EInvoiceSessionCachePrefix}{company.Id}:{company.GstFilingEnvironment}", ct);
            }
        }

        // Clone is needed because data borrows from doc, which is disposed when this method
        // returns; the clone outlives it. Eviction above only clears the cache, so the caller
        // still gets this failing data back and throws its own error.
        return data.Clone();
    }

    /// <summary>POST .../gst/compliance/e-invoice/tax-payer/invoice with the caller's request JSON; returns the IRN,
    /// acknowledgement, signed invoice/QR and, when present, the e-Way Bill details.</summary>
    public async Task<GspEInvoiceResult> GenerateEInvoiceAsync(Company company, string eInvoiceRequestJson, CancellationToken ct)
    {
        // A body of literal null parses to null and is rejected here. Malformed text throws
        // JsonException from Parse itself, before this check.
        var body = JsonNode.Parse(eInvoiceRequestJson)
            ?? throw new ArgumentException("eInvoiceRequestJson is not valid JSON.", nameof(eInvoiceRequestJson));

        var data = await CallEInvoiceApiAsync(company, HttpMethod.Post, "/gst/compliance/e-invoice/tax-payer/invoice", body, ct);

        if (!IsEInvoiceSuccess(data) || !data.TryGetProperty("Data", out var result) || result.ValueKind != JsonValueKind.Object)
            throw ExtractEInvoiceError(data, "The e-Invoice portal rejected this invoice.");

        // Irn itself (not just the whole response being successful) has to be present.
        return new GspEInvoiceResult(
            Irn: GetString(result, "Irn") ?? throw new GspApiException("e-Invoice generated but no IRN was returned - please check the e-Invoice register on the government portal directly before retrying."),
            AckNo: GetString(result, "AckNo") ?? "",
            AckDate: GetString(result, "AckDt") ?? "",
            SignedInvoice: GetString(result, "SignedInvoice") ?? "",
            SignedQrCode: GetString(result, "SignedQRCode") ?? "",
            EwbNumber: GetString(result, "EwbNo"), EwbDate: GetString(result, "EwbDt"), EwbValidTill: GetString(result, "EwbValidTill"));
    }

    /// <summary>GET .../gst/compliance/e-invoice/tax-payer/invoice/{irn}, no request body. Response shape is the same
    /// Data object a generation returns, so the same GspEInvoiceResult mapping applies.</summary>
    public async Task<GspEInvoiceResult> GetEInvoiceByIrnAsync(Company company, string irn, CancellationToken ct)
    {
        // The IRN is escaped so characters like / or ? inside it cannot change the request path.
        var data = await CallEInvoiceApiAsync(company, HttpMethod.Get, "/gst/compliance/e-invoice/tax-payer/invoice/" + Uri.EscapeDataString(irn), body: null, ct);

        if (!IsEInvoiceSuccess(data) || !data.TryGetProperty("Data", out var result) || result.ValueKind != JsonValueKind.Object)
            throw ExtractEInvoiceError(data, "Could not fetch this e-Invoice from the government portal.");

        return new GspEInvoiceResult(
            Irn: GetString(result, "Irn") ?? irn,
            AckNo: GetString(result, "AckNo") ?? "",
            AckDate: GetString(result, "AckDt") ?? "",
            SignedInvoice: GetString(result, "SignedInvoice") ?? "",
            SignedQrCode: GetString(result, "SignedQRCode") ?? "",
            EwbNumber: GetString(result, "EwbNo"), EwbDate: GetString(result, "EwbDt"), EwbValidTill: GetString(result, "EwbValidTill"));
    }

    /// <summary>POST .../gst/compliance/e-invoice/tax-payer/invoice/{irn}/cancel with {Irn, CnlRsn, CnlRem}.</summary>
    public async Task CancelEInvoiceAsync(Company company, string irn, string cancelReasonCode, string? remarks, CancellationToken ct)
    {
        // A null remarks value is sent as an empty string, so CnlRem is always present in the
        // body.
        var body = new JsonObject { ["Irn"] = irn, ["CnlRsn"] = cancelReasonCode, ["CnlRem"] = remarks ?? "" };

        var data = await CallEInvoiceApiAsync(company, HttpMethod.Post, "/gst/compliance/e-invoice/tax-payer/invoice/" + Uri.EscapeDataString(irn) + "/cancel", body, ct);

        // Only Status is checked; cancellation reads no Data object.
        if (!IsEInvoiceSuccess(data))
            throw ExtractEInvoiceError(data, "The e-Invoice portal rejected this cancellation.");
    }

    /// <summary>POST .../gst/compliance/e-invoice/tax-payer/invoice/{irn}/e-way-bill - the e-Way Bill generation path tied
    /// to an already-generated e-Invoice IRN, distinct from the standalone e-Way Bill API below. Optional transport
    /// fields are only sent when given. Response's EwbNo is required to come back or treated as a generation failure.</summary>
    public async Task<GspEWayBillResult> GenerateEWayBillForIrnAsync(
        Company company,
        string irn,
        string? transporterGstin,
        string? transporterName,
        string? transportMode,
        int distanceKm,
        string? transDocNo,
        string? transDocDate,
        string? vehicleNumber,
        string? vehicleType,
        CancellationToken ct)
    {
        // TransMode is always set, even when null, in which case it is sent as JSON null. The
        // other transport fields are left out entirely when blank.
        var body = new JsonObject { ["Irn"] = irn, ["Distance"] = distanceKm, ["TransMode"] = transportMode };
        if (!string.IsNullOrWhiteSpace(transporterGstin)) body["TransId"] = transporterGstin;
        if (!string.IsNullOrWhiteSpace(transporterName)) body["TransName"] = transporterName;
        if (!string.IsNullOrWhiteSpace(transDocNo)) body["TransDocNo"] = transDocNo;
        if (!string.IsNullOrWhiteSpace(transDocDate)) body["TransDocDt"] = transDocDate;
        if (!string.IsNullOrWhiteSpace(vehicleNumber)) body["VehNo"] = vehicleNumber;
        if (!string.IsNullOrWhiteSpace(vehicleType)) body["VehType"] = vehicleType;

        var data = await CallEInvoiceApiAsync(company, HttpMethod.Post, "/gst/compliance/e-invoice/tax-payer/invoice/" + Uri.EscapeDataString(irn) + "/e-way-bill", body, ct);

        if (!IsEInvoiceSuccess(data) || !data.TryGetProperty("Data", out var result) || result.ValueKind != JsonValueKind.Object)
            throw ExtractEInvoiceError(data, "The e-Way Bill could not be generated for this IRN.");

        return new GspEWayBillResult(
            EwbNumber: GetString(result, "EwbNo") ?? throw new GspApiException("e-Way Bill generated but no e-Way Bill number was returned - please check the e-Way Bill portal directly before retrying."),
            EwbDate: GetString(result, "EwbDt") ?? "",
            ValidUpto: GetString(result, "EwbValidTill"));
    }

    private static GspApiException ExtractEWayBillError(JsonElement data, string fallbackMessage)
    {
        // data.error.errorCodes carries a comma-separated list of NIC error codes (possibly with a trailing comma).
        if (data.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object && error.TryGetProperty("errorCodes", out var errorCodes))
        {
            // A trailing comma and spaces are trimmed, for example "238," becomes "238". The
            // trimmed list is also stored as the exception's code.
            var codes = errorCodes.ToString().TrimEnd(',', ' ');
            return new GspApiException($"{fallbackMessage} (NIC error code {codes} - see the e-Way Bill error code reference for what this means).", codes);
        }
        return new GspApiException(fallbackMessage);
    }

    private static bool IsEWayBillSuccess(JsonElement data)
        => data.TryGetProperty("status", out var el) && el.ValueKind == JsonValueKind.String && el.GetString() == "1";

    /// <summary>Every standalone e-Way Bill endpoint shares the same base URL + session + headers shape; only
    /// method/path differ. The response payload is under data.</summary>
    private async Task<JsonElement> CallEWayBillApiAsync(Company company, HttpMethod method, string path, JsonNode? body, CancellationToken ct)
    {
        var sessionToken = await GetEWayBillSessionAsync(company, ct);
        var (apiKey, _) = RequireGspCredentials(company);
        using var client = _httpClientFactory.CreateClient("GspClient");
        using var request = new HttpRequestMessage(method, BaseUrl(company) + path);
        if (body is not null)
            request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        request.Headers.Add("authorization", sessionToken);
        request.Headers.Add("x-api-key", apiKey);
        request.Headers.Add("x-api-version", "1.0.0");
        using var response = await client.SendAsync(request, ct);
        var json = await response.Content.ReadAsStringAsync(ct);
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("data", out var data))
            throw new GspApiException("Unexpected response from the e-Way Bill (NIC) portal.");
        // No session-eviction check is made here, unlike the e-Invoice path, so a rejected e-Way
        // Bill session stays cached until its TTL runs out.
        return data.Clone();
    }

    /// <summary>POST .../gst/compliance/e-way-bill/consignor/bill with the caller's request JSON. Response's
    /// data.ewayBillNo is required to come back or treated as a generation failure.</summary>
    public async Task<GspEWayBillResult> GenerateStandaloneEWayBillAsync(Company company, string eWayBillRequestJson, CancellationToken ct)
    {
        var body = JsonNode.Parse(eWayBillRequestJson)
            ?? throw new ArgumentException("eWayBillRequestJson is not valid JSON.", nameof(eWayBillRequestJson));

        var data = await CallEWayBillApiAsync(company, HttpMethod.Post, "/gst/compliance/e-way-bill/consignor/bill", body, ct);

        // Status "1" = success - NOT the e-Invoice API's "Status"/ErrorDetails-array shape above, which is why
        // IsEWayBillSuccess/ExtractEWayBillError are separate.
        if (!IsEWayBillSuccess(data) || !data.TryGetProperty("data", out var result) || result.ValueKind != JsonValueKind.Object)
            throw ExtractEWayBillError(data, "The e-Way Bill portal rejected this request.");

        return new GspEWayBillResult(
            EwbNumber: GetString(result, "ewayBillNo") ?? throw new GspApiException("e-Way Bill generated but no e-Way Bill number was returned - please check the e-Way Bill portal directly before retrying."),
            EwbDate: GetString(result, "ewayBillDate") ?? "",
            ValidUpto: GetString(result, "validUpto"));
    }

    /// <summary>POST .../gst/compliance/e-way-bill/consignor/bill/{ewbNo}/cancel - ewbNo is sent as a number, falling
    /// back to the raw string if it isn't numeric; cancelRsnCode is a number and cancelRmrk free text.</summary>
    public async Task CancelEWayBillAsync(Company company, string ewbNumber, int cancelReasonCode, string? remarks, CancellationToken ct)
    {
        var body = new JsonObject
        {
            ["ewbNo"] = long.TryParse(ewbNumber, out var ewbNoNumber) ? ewbNoNumber : (JsonNode?)ewbNumber,
            ["cancelRsnCode"] = cancelReasonCode,
            ["cancelRmrk"] = remarks ?? "",
        };

        // The raw ewbNumber is escaped for the path separately from the body value, so both carry
        // the same caller input.
        var data = await CallEWayBillApiAsync(company, HttpMethod.Post, "/gst/compliance/e-way-bill/consignor/bill/" + Uri.EscapeDataString(ewbNumber) + "/cancel", body, ct);

        if (!IsEWayBillSuccess(data))
            throw ExtractEWayBillError(data, "The e-Way Bill portal rejected this cancellation.");
    }

    /// <summary>GSTR session credentials are the GST portal username plus the company's GSTIN (no password - the
    /// login is OTP-authenticated).</summary>
    private static (string Username, string Gstin) RequireGstrCredentials(Company company)
    {
        var username = company.GstrPortalUsername;
        // No password is checked because GSTR login is authenticated by OTP; the GSTIN is still
        // required through RequireGstin.
        if (string.IsNullOrWhiteSpace(username))
            throw new ConflictException("GSTR filing isn't configured yet. Enter your GST portal username under Settings > GST e-Filing.");
        return (username, RequireGstin(company));
    }

    private static GspApiException ExtractGstrError(JsonElement data, string fallbackMessage)
    {
        if (data.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object)
        {
            // Same data.error shape as the second branch of ExtractEInvoiceError; ErrorDetails
            // arrays are not read here.
            var code = error.TryGetProperty("error_cd", out var c) ? c.GetString() : null;
            var message = (error.TryGetProperty("message", out var m) ? m.GetString() : null) ?? fallbackMessage;
            return new GspApiException(message, code);
        }
        return new GspApiException(fallbackMessage);
    }

    /// <summary>Step 1 of GSTR's two-step OTP login - POST /gst/compliance/tax-payer/otp. Caller still needs to
    /// VerifyGstrOtpAsync with whatever OTP arrives before anything GSTR-specific can be read back.</summary>
    public async Task RequestGstrOtpAsync(Company company, CancellationToken ct)
    {
        // GSTR login calls use the outer token directly as authorization; there is no separate
        // module session before OTP verification.
        var sandboxToken = await GetSandboxTokenAsync(company, ct);
        var (apiKey, _) = RequireGspCredentials(company);
        var (username, gstin) = RequireGstrCredentials(company);
        var body = new JsonObject { ["username"] = username, ["gstin"] = gstin };

        using var client = _httpClientFactory.CreateClient("GspClient");
        using var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl(company) + "/gst/compliance/tax-payer/otp")
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        request.Headers.Add("authorization", sandboxToken);
        request.Headers.Add("x-api-key", apiKey);
        request.Headers.Add("x-source", "primary");
        using var response = await client.SendAsync(request, ct);
        var json = await response.Content.ReadAsStringAsync(ct);
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("data", out var data))
            throw new GspApiException("Unexpected response requesting a GST portal OTP.");

        // A status_cd that is present but not a string makes GetString throw
        // InvalidOperationException instead of reaching the error path.
        if (!(data.TryGetProperty("status_cd", out var statusCd) && statusCd.GetString() == "1"))
        {
            _logger.LogWarning("GSTR OTP request failed for company {CompanyId}: {Body}", company.Id, json);
            throw ExtractGstrError(data, "Could not request an OTP from the GST portal - check the username under Settings > GST e-Filing.");
        }
    }

    /// <summary>Step 2 of GSTR's two-step OTP login - POST /gst/compliance/tax-payer/otp/verify?otp={otp}. On success
    /// the session token is cached until its reported session_expiry and that expiry is returned.</summary>
    public async Task<DateTimeOffset> VerifyGstrOtpAsync(Company company, string otp, CancellationToken ct)
    {
        var sandboxToken = await GetSandboxTokenAsync(company, ct);
        var (apiKey, _) = RequireGspCredentials(company);
        var (username, gstin) = RequireGstrCredentials(company);
        var body = new JsonObject { ["username"] = username, ["gstin"] = gstin };

        using var client = _httpClientFactory.CreateClient("GspClient");
        // The OTP goes in the query string, escaped, while the body carries the same username and
        // GSTIN as the OTP request.
        using var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl(company) + "/gst/compliance/tax-payer/otp/verify?otp=" + Uri.EscapeDataString(otp))
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        request.Headers.Add("authorization", sandboxToken);
        request.Headers.Add("x-api-key", apiKey);
        request.Headers.Add("x-source", "primary");
        using var response = await client.SendAsync(request, ct);
        var json = await response.Content.ReadAsStringAsync(ct);
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("data", out var data))
            throw new GspApiException("Unexpected response verifying the GST portal OTP.");

        // Both access_token and a numeric session_expiry are required. A token without an expiry
        // counts as failure and nothing is cached.
        if (data.TryGetProperty("access_token", out var tokenEl) &&
            tokenEl.ValueKind == JsonValueKind.String &&
            data.TryGetProperty("session_expiry", out var expiryEl) &&
            expiryEl.TryGetInt64(out var expiryMs))
        {
            var expiresAt = DateTimeOffset.FromUnixTimeMilliseconds(expiryMs);
            // Cached until the reported expiry, so the cached value naturally becomes unusable on its own without
            // needing an explicit removal path.
            var ttl = expiresAt - DateTimeOffset.UtcNow;
            if (ttl > TimeSpan.Zero)
                await _cache.SetAsync($"{GstrSessionCachePrefix}{company.Id}:{company.GstFilingEnvironment}", tokenEl.GetString()!, ttl, ct);
            return expiresAt;
        }

        _logger.LogWarning("GSTR OTP verify failed for company {CompanyId}: {Body}", company.Id, json);
        throw ExtractGstrError(data, "The OTP was rejected - it may have expired or been mistyped.");
    }

    public async Task<bool> HasActiveGstrSessionAsync(Company company, CancellationToken ct)
        => !string.IsNullOrEmpty(await _cache.GetAsync<string>($"{GstrSessionCachePrefix}{company.Id}:{company.GstFilingEnvironment}", ct));
}
