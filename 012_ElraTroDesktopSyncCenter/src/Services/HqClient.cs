using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using ElraTro.Desktop.Core.Sync;
using BranoRel.Application.Features.BranchSync;
using BranoRel.Application.Features.BranchSync.DataSafe;
using BranoRel.Application.Features.BranchSync.Dtos;
using BranoRel.Application.Features.BranchSync.HqDashboard;
using BranoRel.Application.Features.BranchSync.HqVouchers;
using BranoRel.Application.Features.BranchSync.NetworkStock;
using BranoRel.Application.Features.BranchSync.RestoreCheck;
using BranoRel.Application.Features.BranchSync.Services;
using BranoRel.Application.Features.BranchSync.Users;
using BranoRel.Application.Features.Branches.Dtos;
using BranoRel.Application.Features.InterBranchTransfers.Dtos;
using BranoRel.Application.Features.MasterDistribution.Dtos;
using BranoRel.Application.Features.TallyImport.AutoExport;

namespace ElraTro.Desktop.SyncCenter.Services;

/// <summary>
/// Talks to the HQ cloud for this device.
///
/// It is deliberately small. No queues, no backoff logic: those belong in the sync engine.
///
/// Authentication is the device credential. The HQ access token is fetched here and refreshed
/// shortly before it expires.
/// </summary>
public sealed class HqClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly Guid _companyId;
    private readonly Guid _credentialId;
    private readonly string _secret;

    private string? _token;
    private DateTimeOffset _tokenExpiresUtc;

    public HqClient(string hqBaseUrl, Guid companyId, Guid credentialId, string secret, TimeSpan? timeout = null)
    {
        // The relative paths used by every call depend on the base address ending in "/". Without
        // it, Uri resolution would replace the last path segment of the base URL.
        _http = CreateHttp(hqBaseUrl);
        // A longer leash for a request that is genuinely slow on a weak link.
        if (timeout is not null) _http.Timeout = timeout.Value;
        _companyId = companyId;
        _credentialId = credentialId;
        _secret = secret;
    }

    /// <summary>
    /// One client builder, shared with the pairing call.
    /// </summary>
    public static HttpClient CreateHttp(string hqBaseUrl) => new()
    {
        BaseAddress = new Uri(NormalizeUrl(hqBaseUrl) + "/"),
        Timeout = TimeSpan.FromSeconds(100),
    };

    // A customer pasting "host:9443" or a scheme-less name must not break pairing.
    public static string NormalizeUrl(string? url)
    {
        // Trailing slashes are removed so that adding "/" in CreateHttp gives exactly one slash.
        // Null or blank input becomes the empty string and gets no scheme, which leaves CreateHttp
        // with an empty address it cannot use.
        url = (url ?? string.Empty).Trim().TrimEnd('/');
        if (url.Length > 0 && !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            url = "https://" + url;
        }
        return url;
    }

    /// <summary>
    /// Redeem a pairing code. Anonymous. Shares the URL handling and the error shape with
    /// everything else on HQ.
    /// </summary>
    public static async Task<BranchEnrollmentResultDto> EnrollAsync(string hqBaseUrl, Guid companyId,
        string branchCode, string otp, string deviceIdentifier, string? deviceLabel,
        CancellationToken ct = default)
    {
        // This client is disposed with the call. It carries no token because enrollment comes
        // before any credential exists.
        using var http = CreateHttp(hqBaseUrl);
        var response = await http.PostAsJsonAsync("api/v1/branch-auth/enroll",
            new { companyId, branchCode, otpCode = otp, deviceIdentifier, deviceLabel }, SyncJson.Options, ct);
        await EnsureSuccessAsync(response, ct);
        // The result is assumed non-null. If HQ returns a JSON null, the caller receives null
        // despite the annotation.
        return (await response.Content.ReadFromJsonAsync<BranchEnrollmentResultDto>(SyncJson.Options, ct))!;
    }

    public async Task<BranchTokenDto> GetTokenAsync(CancellationToken ct)
    {
        var response = await _http.PostAsJsonAsync("api/v1/branch-auth/token",
            new { companyId = _companyId, credentialId = _credentialId, secret = _secret }, SyncJson.Options, ct);

        // 401 and 403 are the device secret being refused; HQ's reply is handed to the diagnosis
        // so the operator is told why.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            // ReadReplyAsync never throws on a bad body, so the diagnosis always receives some
            // text, at worst the status line.
            var refused = await ReadReplyAsync(response, ct);
            throw new HqAccessDeniedException(HqAuthDiagnosis.ForTokenRefusal(
                response.StatusCode, refused.Code, refused.Text, refused.IsErpProblem));
        }

        await EnsureSuccessAsync(response, ct);
        var token = (await response.Content.ReadFromJsonAsync<BranchTokenDto>(SyncJson.Options, ct))!;
        // Stored so that SendAsync reuses this token until two minutes before ExpiresAtUtc.
        _token = token.AccessToken;
        _tokenExpiresUtc = token.ExpiresAtUtc;
        return token;
    }

    /// <summary>
    /// Proves the secret with a fresh token, then proves the device can read a sync endpoint by
    /// fetching the restore watermark.
    /// </summary>
    public async Task TestAsync(Guid branchId, CancellationToken ct = default)
    {
        // Clearing the token forces GetTokenAsync to prove the secret now rather than relying on a
        // token cached earlier. The watermark call then finds a fresh token and does not fetch
        // another.
        _token = null;
        await GetTokenAsync(ct);
        await GetRestoreWatermarkAsync(branchId, ct);
    }

    public Task<BranchSyncPushResponse> PushAsync(Guid branchId, List<SyncPushEventDto> events, CancellationToken ct)
        => SendAsync<BranchSyncPushResponse>(HttpMethod.Post,
            $"api/v1/companies/{_companyId}/branches/{branchId}/sync/push",
            new BranchSyncPushRequest(branchId, events), ct);

    public Task<List<BranchMasterDownloadPackageDto>> GetPendingPackagesAsync(Guid branchId, CancellationToken ct)
        => SendAsync<List<BranchMasterDownloadPackageDto>>(HttpMethod.Get,
            $"api/v1/companies/{_companyId}/branches/{branchId}/master-packages/pending", null, ct);

    public Task<bool> AcknowledgePackageAsync(Guid branchId, Guid packageId, bool success, string? error, CancellationToken ct)
        => SendAsync<bool>(HttpMethod.Post,
            $"api/v1/companies/{_companyId}/branches/{branchId}/master-packages/{packageId}/ack",
            new { success, error }, ct);

    // ---- Inter branch transfers ------------------------------------------------------------

    public Task<List<BranchTransferDocumentDto>> GetTransfersAsync(Guid branchId, CancellationToken ct)
        => SendAsync<List<BranchTransferDocumentDto>>(HttpMethod.Get,
            $"api/v1/companies/{_companyId}/branches/{branchId}/sync/transfers", null, ct);

    /// <param name="step">The transfer step, sent as the last segment of the URL.</param>
    public Task<bool> ReportTransferAsync(Guid branchId, Guid transferId, string step,
        string? voucherNumber, string? notes, CancellationToken ct)
        => SendAsync<bool>(HttpMethod.Post,
            $"api/v1/companies/{_companyId}/branches/{branchId}/sync/transfers/{transferId}/{step}",
            new { voucherNumber, notes }, ct);

    // ---- Data recovery (HQ mediated) -----------------------------------------------------

    public Task<BranchRecoverySummaryDto> GetRecoverySummaryAsync(Guid branchId, CancellationToken ct)
        => SendAsync<BranchRecoverySummaryDto>(HttpMethod.Get,
            $"api/v1/companies/{_companyId}/branches/{branchId}/sync/recovery/summary", null, ct);

    public Task<List<string>> GetRecoveryMastersAsync(Guid branchId, CancellationToken ct)
        => SendAsync<List<string>>(HttpMethod.Get,
            $"api/v1/companies/{_companyId}/branches/{branchId}/sync/recovery/masters", null, ct);

    public Task<BranchRecoveryPageDto> GetRecoveryVouchersAsync(Guid branchId, long after, int take,
        string device, CancellationToken ct)
        => SendAsync<BranchRecoveryPageDto>(HttpMethod.Get,
            $"api/v1/companies/{_companyId}/branches/{branchId}/sync/recovery/vouchers?after={after}&take={take}&device={Uri.EscapeDataString(device)}",
            null, ct);

    public Task<bool> ReportRecoveryAsync(Guid branchId, Guid authorizationId, bool success,
        int recovered, int notRecovered, string? summary, CancellationToken ct)
        => SendAsync<bool>(HttpMethod.Post,
            $"api/v1/companies/{_companyId}/branches/{branchId}/sync/recovery/{authorizationId}/report",
            new { success, recovered, notRecovered, summary }, ct);

    public Task<List<BranchHqVoucherDto>> GetHqVouchersAsync(Guid branchId, CancellationToken ct)
        => SendAsync<List<BranchHqVoucherDto>>(HttpMethod.Get,
            $"api/v1/companies/{_companyId}/branches/{branchId}/sync/hq-vouchers", null, ct);

    public Task<bool> AckHqVoucherAsync(Guid branchId, Guid id, int revision, bool success,
        string? error, string? voucherNumber, CancellationToken ct)
        => SendAsync<bool>(HttpMethod.Post,
            $"api/v1/companies/{_companyId}/branches/{branchId}/sync/hq-vouchers/{id}/ack",
            new HqVoucherAckRequest(revision, success, error, voucherNumber), ct);

    /// <summary>The branch user set, carried on the ordinary sync channel.</summary>
    public Task<BranchUsersPayload> GetBranchUsersAsync(Guid branchId, CancellationToken ct)
        => SendAsync<BranchUsersPayload>(HttpMethod.Get,
            $"api/v1/companies/{_companyId}/branches/{branchId}/sync/users", null, ct);

    /// <summary>
    /// The stock held across the branch network.
    /// </summary>
    public Task<NetworkStockPayload> GetNetworkStockAsync(Guid branchId, CancellationToken ct)
        => SendAsync<NetworkStockPayload>(HttpMethod.Get,
            $"api/v1/companies/{_companyId}/branches/{branchId}/sync/network-stock", null, ct);

    /// <summary>
    /// The heartbeat, sent to its own endpoint.
    /// </summary>
    public Task<bool> ReportStatusAsync(Guid branchId, BranchDeviceStatusRequest status, CancellationToken ct)
        => SendAsync<bool>(HttpMethod.Post,
            $"api/v1/companies/{_companyId}/branches/{branchId}/sync/status", status, ct);

    // ---- Tally auto export ----------------------------------------------------------------

    /// <summary>
    /// The HQ's export profiles offered to this device.
    /// </summary>
    public Task<List<DeviceTallyExportDto>> GetTallyExportsAsync(Guid branchId, CancellationToken ct)
        => SendAsync<List<DeviceTallyExportDto>>(HttpMethod.Get,
            $"api/v1/companies/{_companyId}/branches/{branchId}/sync/tally-exports", null, ct);

    /// <summary>
    /// Full rows for one profile. targetBranchId is sent only when one is given.
    /// </summary>
    public Task<DeviceTallyExportDataDto?> GetTallyExportDataAsync(Guid branchId, Guid profileId, string kind,
        Guid? targetBranchId, CancellationToken ct)
        => SendAsync<DeviceTallyExportDataDto>(HttpMethod.Get,
            $"api/v1/companies/{_companyId}/branches/{branchId}/sync/tally-exports/{profileId}/data?kind={kind}"
            + (targetBranchId is { } t ? $"&targetBranchId={t}" : string.Empty), null, ct);

    public Task<bool> ReportTallyExportAsync(Guid branchId, Guid profileId,
        DeviceTallyExportResultRequest result, CancellationToken ct)
        => SendAsync<bool>(HttpMethod.Post,
            $"api/v1/companies/{_companyId}/branches/{branchId}/sync/tally-exports/{profileId}/result", result, ct);

    // ---- Restore verification (on demand) -------------------------------------------------

    private string RestoreBase(Guid branchId)
        => $"api/v1/companies/{_companyId}/branches/{branchId}/sync/restore-check";

    public Task<RestoreWatermarkDto?> GetRestoreWatermarkAsync(Guid branchId, CancellationToken ct)
        => SendAsync<RestoreWatermarkDto>(HttpMethod.Get, $"{RestoreBase(branchId)}/watermark", null, ct);

    public Task<RestoreManifestPageDto?> GetRestoreManifestAsync(Guid branchId, long after, int take, CancellationToken ct)
        => SendAsync<RestoreManifestPageDto>(HttpMethod.Get, $"{RestoreBase(branchId)}/manifest?after={after}&take={take}", null, ct);

    public Task<List<RestorePayloadDto>?> GetRestorePayloadsAsync(Guid branchId, IReadOnlyList<Guid> voucherIds, CancellationToken ct)
        => SendAsync<List<RestorePayloadDto>>(HttpMethod.Post, $"{RestoreBase(branchId)}/payloads", new { voucherIds }, ct);

    public Task<List<string>?> GetRestoreMastersAsync(Guid branchId, CancellationToken ct)
        => SendAsync<List<string>>(HttpMethod.Get, $"{RestoreBase(branchId)}/masters", null, ct);

    public Task<Guid> ReportRestoreCheckAsync(Guid branchId, RestoreCheckReportRequest report, CancellationToken ct)
        => SendAsync<Guid>(HttpMethod.Post, $"{RestoreBase(branchId)}/report", report, ct);

    // ---- Data safe: server backup from a co-located PC ------------------------------------

    private string DataSafeBase(Guid branchId)
        => $"api/v1/companies/{_companyId}/branches/{branchId}/sync/data-safe";

    public Task<DataSafeKeyDto?> GetDataSafeKeyAsync(Guid branchId, CancellationToken ct)
        => SendAsync<DataSafeKeyDto>(HttpMethod.Get, $"{DataSafeBase(branchId)}/key", null, ct);

    public Task<DataSafeUploadDto?> StartDataSafeBackupAsync(Guid branchId, StartDataSafeBackupRequest request, CancellationToken ct)
        => SendAsync<DataSafeUploadDto>(HttpMethod.Post, $"{DataSafeBase(branchId)}/backups", request, ct);

    /// <summary>
    /// One part. The body is raw octet-stream rather than JSON.
    /// </summary>
    public Task<long> PutDataSafePartAsync(Guid branchId, Guid backupId, long offset,
        ReadOnlyMemory<byte> data, CancellationToken ct)
        => SendAsync<long>(HttpMethod.Put, $"{DataSafeBase(branchId)}/backups/{backupId}/parts/{offset}",
            null, ct, () => new ReadOnlyMemoryContent(data)
            {
                Headers = { ContentType = new MediaTypeHeaderValue("application/octet-stream") },
            });

    public Task<DataSafeBackupDto?> CompleteDataSafeBackupAsync(Guid branchId, Guid backupId, CancellationToken ct)
        => SendAsync<DataSafeBackupDto>(HttpMethod.Post, $"{DataSafeBase(branchId)}/backups/{backupId}/complete", new { }, ct);

    public Task<List<DataSafeBackupDto>?> GetDataSafeRestoreListAsync(Guid branchId, CancellationToken ct)
        => SendAsync<List<DataSafeBackupDto>>(HttpMethod.Get, $"{DataSafeBase(branchId)}/restore", null, ct);

    public Task<byte[]?> ReadDataSafePartAsync(Guid branchId, Guid backupId, long offset, string device, CancellationToken ct)
        => SendAsync<byte[]>(HttpMethod.Get,
            $"{DataSafeBase(branchId)}/restore/{backupId}/parts/{offset}?device={Uri.EscapeDataString(device)}",
            null, ct, rawResponse: true);

    // ------------------------------------------------------------------------------------------

    private async Task<T?> SendAsync<T>(HttpMethod method, string url, object? body, CancellationToken ct,
        Func<HttpContent>? content = null, bool rawResponse = false)
    {
        // One retry after an unplanned token refusal, so a token that expires between this check and
        // the request does not surface as a failed cycle.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // A cached token is reused only while more than two minutes remain before its expiry;
            // inside that margin, or with no token at all, a new one is fetched first. A token
            // expiring at 10:00 is replaced from 09:58 onward.
            if (_token is null || DateTimeOffset.UtcNow > _tokenExpiresUtc.AddMinutes(-2))
                await GetTokenAsync(ct);

            using var request = new HttpRequestMessage(method, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            // A content factory rather than a ready HttpContent, so each attempt gets its own
            // content object. When a factory is given, any JSON body is ignored.
            if (content is not null) request.Content = content();
            else if (body is not null)
            {
                request.Content = JsonContent.Create(body, options: SyncJson.Options);
            }

            using var response = await _http.SendAsync(request, ct);
            // Only 401 gets the retry. Every other failure goes through EnsureSuccessAsync and
            // throws on the first attempt.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // Clearing the token makes the next pass fetch a new one, because the check at the
                // top of the loop sees null. The loop runs at most twice, so a request meets at
                // most two 401 replies before it throws.
                _token = null;
                if (attempt > 0)
                {
                    // A second refusal is the HQ saying no, not a token that expired between checks.
                    var challenge = response.Headers.WwwAuthenticate.Count > 0
                        ? response.Headers.WwwAuthenticate.ToString() : null;
                    throw new HqAccessDeniedException(HqAuthDiagnosis.ForTokenRejected(
                        challenge, ClockDifference(response)));
                }
                // The first 401 is treated as a stale token and the request is rebuilt from
                // scratch. The request message and its content cannot be sent twice, which is why
                // they are created inside the loop.
                continue;
            }

            // A 403 is not retried: a fresh token would not change a refusal of access. HQ's reply
            // is handed to the diagnosis instead.
            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                var reply = await ReadReplyAsync(response, ct);
                throw new HqAccessDeniedException(HqAuthDiagnosis.ForForbidden(reply.Code, reply.Text));
            }

            await EnsureSuccessAsync(response, ct);
            // With rawResponse the body bytes are returned as they arrived, and T must be byte[]
            // or the cast throws. Otherwise the body is read as JSON, and a JSON null comes back
            // as null.
            return rawResponse
                ? (T)(object)(await response.Content.ReadAsByteArrayAsync(ct))
                : await response.Content.ReadFromJsonAsync<T>(SyncJson.Options, ct);
        }
        // The loop either returns, throws on a second 401 or other failure, or continues once, so
        // this line is only reached if the attempt count changes.
        throw new InvalidOperationException("unreachable");
    }

    /// <summary>
    /// The gap between this PC's clock and the HQ's, when the HQ sent its date.
    /// </summary>
    private static TimeSpan? ClockDifference(HttpResponseMessage response)
        => response.Headers.Date is { } their ? DateTimeOffset.UtcNow - their : null;

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode) return;
        var reply = await ReadReplyAsync(response, ct);
        // Keeps the status readable by callers, and carries the HQ's own words.
        throw new HttpRequestException(
            $"HQ replied {(int)response.StatusCode}: {reply.Text}",
            null, response.StatusCode);
    }

    /// <summary>
    /// What HQ actually said, reduced to its wording and, where the ERP sent one, its code.
    ///
    /// A body that is empty, not a JSON object or not readable falls back to the status line.
    /// </summary>
    private static async Task<HqReply> ReadReplyAsync(HttpResponseMessage response, CancellationToken ct)
    {
        // The reason phrase can be null, for example under HTTP/2, so the status name stands in. A
        // 502 with no phrase gives "502 BadGateway".
        var fallback = $"{(int)response.StatusCode} {response.ReasonPhrase ?? response.StatusCode.ToString()}";
        try
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            if (string.IsNullOrWhiteSpace(body)) return new HqReply(fallback, null, false);

            // Invalid JSON throws here and lands in the catch, which returns the status line
            // fallback.
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object) return new HqReply(fallback, null, false);

            // detail is the field that names a cause; errors carries field names with messages
            // against them; title is the generic fallback and is worth naming last.
            var detail = ReadString(root, "detail") ?? ReadString(root, "message");
            var code = ReadString(root, "code");
            System.Text.Json.JsonElement errors;
            if (root.TryGetProperty("errors", out errors) && errors.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                // Each field's value may be an array of messages or a single value. Both are
                // flattened into one list, and blank messages are dropped before joining.
                var fields = errors.EnumerateObject()
                    .SelectMany(p => p.Value.ValueKind == System.Text.Json.JsonValueKind.Array
                        ? p.Value.EnumerateArray().Select(v => v.ToString())
                        : new[] { p.Value.ToString() });
                var joined = string.Join(" ", fields.Where(m => !string.IsNullOrWhiteSpace(m)));
                // Field errors outrank detail because they name what to correct.
                if (joined.Length > 0) detail = joined;
            }
            System.Text.Json.JsonElement title;
            // Any of detail, message, code or title marks the body as the ERP's own problem shape,
            // even when its text is empty.
            var isErpProblem = detail is not null || code is not null || root.TryGetProperty("title", out title);
            // Text is taken in this order: detail or message, replaced by the joined errors when
            // there are any, then title, then the status line. For example, a body with title "Bad
            // Request" and errors {"Name":["required"]} gives the text "required".
            var text = !string.IsNullOrWhiteSpace(detail) ? detail : (ReadString(root, "title") ?? fallback);
            return new HqReply(text, code, isErpProblem);
        }
        catch
        {
            return new HqReply(fallback, null, false);
        }
    }

    private static string? ReadString(System.Text.Json.JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// This disposes only the shared client. Clients created by EnrollAsync are disposed there.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
