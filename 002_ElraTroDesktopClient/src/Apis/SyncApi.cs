/*
 * Implements ISyncApi over an injected HttpClient for sync-device management and change exchange.
 * Devices are listed, registered and revoked. Changes are pulled in pages keyed by a sequence
 * number and pushed as a request object. The bootstrap snapshot comes back as a raw string. Each
 * method handles failure in its own way: register and push call EnsureSuccessAsync, revoke turns
 * the status into a bool, and the GetFromJsonAsync and GetStringAsync calls throw
 * HttpRequestException on a non-success status.
 */
using System.Net.Http.Json;
using ElraTro.Desktop.Client.Models;

namespace ElraTro.Desktop.Client.Apis;

/// <summary>HTTP implementation of ISyncApi calling the /api/v1/sync/ endpoints.</summary>
public class SyncApi : ISyncApi
{
    /// <summary>
    /// The client is kept for the whole life of the instance. This class never disposes it, so its
    /// owner is responsible for that.
    /// </summary>
    private readonly HttpClient _http;

    public SyncApi(HttpClient http)
    {
        _http = http;
    }

    public async Task<IReadOnlyList<SyncDeviceRegistration>> GetDevicesAsync(CancellationToken ct = default)
    {
        return await _http.GetFromJsonAsync<List<SyncDeviceRegistration>>("api/v1/sync/devices", ct) ?? new List<SyncDeviceRegistration>();
    }

    public async Task<SyncDeviceRegistration> RegisterDeviceAsync(string machineName, string? deviceLabel = null, CancellationToken ct = default)
    {
        // deviceLabel falls back to machineName, so the label sent is never null.
        var body = new
        {
            machineName = machineName,
            deviceLabel = deviceLabel ?? machineName
        };
        var res = await _http.PostAsJsonAsync("api/v1/sync/devices/register", body, ct);
        // No operation message is passed here, unlike the service-desk calls.
        await ErpApi.EnsureSuccessAsync(res);
        return await res.Content.ReadFromJsonAsync<SyncDeviceRegistration>(cancellationToken: ct) ?? throw new InvalidOperationException("Failed to register device with cloud sync endpoint");
    }

    public async Task<bool> RevokeDeviceAsync(Guid deviceId, CancellationToken ct = default)
    {
        var res = await _http.DeleteAsync($"api/v1/sync/devices/{deviceId}", ct);
        // Any non-success status, such as 404, returns false instead of throwing.
        return res.IsSuccessStatusCode;
    }

    public async Task<SyncPullResponse> PullChangesAsync(Guid companyId, long afterSequence = 0, int limit = 500, CancellationToken ct = default)
    {
        // afterSequence is sent as "after". With the defaults, the first page starts from sequence
        // 0 and holds up to 500 changes.
        var url = $"api/v1/sync/pull?companyId={companyId}&after={afterSequence}&limit={limit}";
        var result = await _http.GetFromJsonAsync<SyncPullResponse>(url, ct);
        // A null body is replaced by a response with no envelopes and the same afterSequence that
        // was requested.
        return result ?? new SyncPullResponse(Array.Empty<SyncEnvelope>(), afterSequence, false);
    }

    public async Task<SyncPushResponse> PushChangesAsync(SyncPushRequest request, CancellationToken ct = default)
    {
        var res = await _http.PostAsJsonAsync("api/v1/sync/push", request, ct);
        await ErpApi.EnsureSuccessAsync(res);
        return await res.Content.ReadFromJsonAsync<SyncPushResponse>(cancellationToken: ct) ?? throw new InvalidOperationException("Empty response from sync push endpoint");
    }

    public async Task<string> GetBootstrapSnapshotAsync(Guid companyId, CancellationToken ct = default)
    {
        // GetStringAsync returns the snapshot body unparsed and throws on a non-success status.
        return await _http.GetStringAsync($"api/v1/sync/bootstrap?companyId={companyId}", ct);
    }
}
