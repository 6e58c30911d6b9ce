using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using ElraTro.Licensing;

namespace ElraTro.Desktop.Host.DataSecure;

/// <summary>
/// Talks to the Data Secure endpoints on the BranoRel licence server
/// as this machine. Every request carries the machine's signed licence and
/// its hardware fingerprint.
///
/// Uploads are sent in parts: the client sends the SHA-256 and size of the
/// file when starting, pushes the parts, and then asks the server to
/// complete the upload.
/// </summary>
public sealed class DataSecureClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly SignedLicense? _license;
    private readonly MachineIdentity _machine;
    private readonly string _appVersion;

    public DataSecureClient(string? serverUrl = null)
    {
        // The trailing slash is normalised so the relative paths below append to the base path
        // instead of replacing its last segment.
        var baseUrl = (serverUrl ?? LicenseEndpoints.LicenseServer).TrimEnd('/') + "/";
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl),
            Timeout = TimeSpan.FromMinutes(3) // per part — the upload streams in parts
        };
        _machine = MachineFingerprint.Collect();
        _license = ReadLicense();
        // An empty string is sent when the assembly has no version.
        _appVersion = typeof(DataSecureClient).Assembly.GetName().Version?.ToString() ?? "";
    }

    public bool HasLicense => _license != null;

    // Reads the first licence file found in the machine-wide or per-user location.
    private static SignedLicense? ReadLicense()
    {
        try
        {
            var path = new[] { LicenseEndpoints.LicenseFilePath, LicenseMonitor.UserLicenseFilePath }
                .FirstOrDefault(File.Exists);
            return path == null ? null : LicenseCodec.Deserialize(File.ReadAllText(path));
        }
        catch
        {
            return null;
        }
    }

    // --- the calls -----------------------------------------------------

    public Task<DataSecureResponse> SendAsync(DataSecureRequest request, CancellationToken ct = default)
    {
        // This overwrites whatever the caller set on the request with the licence, fingerprint and
        // version of this machine.
        request.License = _license;
        request.Machine = _machine;
        request.AppVersion = _appVersion;

        // The request is built through a factory because an HttpRequestMessage cannot be sent
        // twice.
        return CallAsync(() => new HttpRequestMessage(HttpMethod.Post, "api/datasecure")
        {
            Content = new StringContent(LicenseJson.Serialize(request), Encoding.UTF8, "application/json")
        }, ct);
    }

    public Task<DataSecureResponse> StatusAsync(CancellationToken ct = default)
        => SendAsync(new DataSecureRequest { Action = "status" }, ct);

    /// <summary>
    /// Uploads an encrypted company backup as a resumable multipart upload,
    /// then asks the server to complete it. <paramref name="progress"/> is
    /// reported 0..1 as parts land.
    /// </summary>
    public async Task<DataSecureResponse> UploadAsync(
        string encryptedPath, string companyName, string companyKey,
        DateTime takenAtUtc, string keyCheck,
        IProgress<double>? progress, CancellationToken ct,
        DateTime? lastTransactionAtUtc = null, int? voucherCount = null)
    {
        // Size and hash cover the whole file before anything is sent; the file must not change
        // during the upload, or the completion no longer matches them.
        var size = new FileInfo(encryptedPath).Length;
        string sha;
        await using (var hashStream = File.OpenRead(encryptedPath))
        {
            sha = Convert.ToHexString(
                await SHA256.HashDataAsync(hashStream, ct)).ToLowerInvariant();
        }

        var start = await SendAsync(new DataSecureRequest
        {
            Action = "start",
            CompanyName = companyName,
            CompanyKey = companyKey,
            TakenAtUtc = takenAtUtc,
            SizeBytes = size,
            Sha256 = sha,
            KeyCheck = keyCheck,
            LastTransactionAtUtc = lastTransactionAtUtc,
            VoucherCount = voucherCount
        }, ct);
        // A failed or incomplete start response is handed back unchanged and no parts are sent.
        if (!start.Ok || start.UploadId == null || start.Token == null) return start;

        // The server may choose the part size; without one it is 4 MiB (4,194,304 bytes).
        var partSize = start.PartSize > 0 ? start.PartSize : 4 * 1024 * 1024;
        var buffer = new byte[partSize];
        long offset = 0;

        await using var fs = File.OpenRead(encryptedPath);
        var failures = 0;
        while (offset < size)
        {
            fs.Seek(offset, SeekOrigin.Begin);
            // The last part is shorter: a 10 MiB file with 4 MiB parts ends with 2 MiB. Seeking
            // first lets a retry or a server-reported offset re-read from the right place.
            var read = await fs.ReadAsync(buffer.AsMemory(0, (int)Math.Min(partSize, size - offset)), ct);

            // The lambda captures the shared buffer and offset; this is safe only because each
            // part is awaited before the buffer is reused.
            var resp = await CallAsync(() =>
            {
                var msg = new HttpRequestMessage(HttpMethod.Put,
                    $"api/datasecure/upload/{start.UploadId}?offset={offset}")
                {
                    Content = new ByteArrayContent(buffer, 0, read)
                };
                msg.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                msg.Headers.Add("X-DataSecure-Token", start.Token);
                return msg;
            }, ct);

            // A failed call counts as progress when the server reports holding bytes past this
            // offset, so that case is not retried.
            if (!resp.Ok && resp.ReceivedBytes <= offset)
            {
                // The part did not land; retry from the same offset after a
                // growing pause, and give up after repeated failures.
                if (++failures > 4) return resp;
                // Pauses of 5, 10, 15 and 20 seconds; the fifth failure in a row ends the upload
                // with that response.
                await Task.Delay(TimeSpan.FromSeconds(5 * failures), ct);
                continue;
            }
            failures = 0;
            // The server's received count wins when it is ahead, which resumes a part the server
            // already stored.
            offset = Math.Max(resp.ReceivedBytes, offset + (resp.Ok ? read : 0));
            // An empty file reports 1, avoiding division by zero.
            progress?.Report(size == 0 ? 1 : (double)offset / size);
        }

        return await SendAsync(new DataSecureRequest
        {
            Action = "complete",
            UploadId = start.UploadId
        }, ct);
    }

    /// <summary>
    /// Downloads one encrypted backup to <paramref name="targetPath"/>: the server grants the
    /// download as it grants an upload (a token), then the file streams in with
    /// <paramref name="progress"/> reported 0..1, and its hash is checked against the backup's.
    /// </summary>
    public async Task<DataSecureResponse> DownloadAsync(
        string backupId, string targetPath, IProgress<double>? progress, CancellationToken ct = default)
    {
        var grant = await SendAsync(new DataSecureRequest { Action = "download", BackupId = backupId }, ct);
        if (!grant.Ok || grant.Token == null) return grant;
        try
        {
            using var msg = new HttpRequestMessage(HttpMethod.Get, $"api/datasecure/download/{backupId}");
            msg.Headers.Add("X-DataSecure-Token", grant.Token);
            using var response = await _http.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode)
                return new DataSecureResponse { Error = $"The licence server gave an unexpected answer ({(int)response.StatusCode})." };
            var size = response.Content.Headers.ContentLength ?? grant.Backup?.SizeBytes ?? 0;
            await using (var input = await response.Content.ReadAsStreamAsync(ct))
            await using (var output = File.Create(targetPath))
            {
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, ct)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), ct);
                    done += read;
                    progress?.Report(size == 0 ? 1 : (double)done / size);
                }
            }
            if (grant.Backup?.Sha256 is { Length: > 0 } expected)
            {
                await using var check = File.OpenRead(targetPath);
                var sha = Convert.ToHexString(await SHA256.HashDataAsync(check, ct)).ToLowerInvariant();
                if (!string.Equals(sha, expected, StringComparison.OrdinalIgnoreCase))
                    return new DataSecureResponse { Error = "The downloaded backup is damaged. Try again." };
            }
            return new DataSecureResponse { Ok = true, Backup = grant.Backup };
        }
        catch (HttpRequestException ex)
        {
            return new DataSecureResponse { Error = "Could not reach the licence server: " + ex.Message };
        }
    }

    private async Task<DataSecureResponse> CallAsync(
        Func<HttpRequestMessage> build, CancellationToken ct)
    {
        try
        {
            using var msg = build();
            using var response = await _http.SendAsync(msg, ct);
            var text = await response.Content.ReadAsStringAsync(ct);

            DataSecureResponse? parsed = null;
            try { parsed = string.IsNullOrWhiteSpace(text) ? null : LicenseJson.Deserialize<DataSecureResponse>(text); }
            catch { /* not JSON */ }

            // A body is trusted only when it says Ok or carries an error; an empty, non-JSON or
            // neutral body falls through to the status code.
            if (parsed != null && (parsed.Ok || parsed.Error != null)) return parsed;

            // Anything else is reported as an error based on the HTTP status.
            return new DataSecureResponse
            {
                Error = response.StatusCode == System.Net.HttpStatusCode.NotFound
                    ? "Data Secure is not available on the licence server yet."
                    : response.StatusCode == System.Net.HttpStatusCode.TooManyRequests
                        ? "The licence server is busy. Data Secure will try again shortly."
                        : $"The licence server gave an unexpected answer ({(int)response.StatusCode}).",
            };
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return new DataSecureResponse { Error = "The licence server did not answer in time. Check the internet connection." };
        }
        catch (HttpRequestException ex)
        {
            return new DataSecureResponse { Error = "Could not reach the licence server (" + _http.BaseAddress?.Host + "): " + ex.GetBaseException().Message };
        }
    }

    public void Dispose() => _http.Dispose();
}
