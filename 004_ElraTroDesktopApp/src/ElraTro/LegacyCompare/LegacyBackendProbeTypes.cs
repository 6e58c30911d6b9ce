using System.Net.Http.Headers;

namespace ElraTro.LegacyCompare;

/// <summary>One endpoint of the legacy backend to compare against: HTTP method and path.</summary>
public sealed record LegacyBackendProbeTarget(string Method, string Path);

/// <summary>What a probe of one endpoint found; -1 figures mean the probe failed.</summary>
public sealed record LegacyProbeResult(int StatusCode, long TotalCount, long RowCount, bool TotalSource, string ErrorBody);

/// <summary>Sends raw requests to the legacy backend at the given base address.</summary>
public sealed class LegacyBackendProbeRequest(HttpClient http, string baseUrl)
{
    /// <summary>Sends the request, with its JSON body if any, and the given bearer token, cookie or Authorization header; returns the status and body.</summary>
    public async Task<(int StatusCode, string Body)> RequestRawAsync(string method, string path, string? body = null,
        string? token = null, string? cookie = null, string? auth = null, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(new HttpMethod(method), new Uri(new Uri(baseUrl), path));
        if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        else if (auth is not null) request.Headers.TryAddWithoutValidation("Authorization", auth);
        if (cookie is not null) request.Headers.TryAddWithoutValidation("Cookie", cookie);
        if (body is not null) request.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
        using var response = await http.SendAsync(request, ct);
        return ((int)response.StatusCode, await response.Content.ReadAsStringAsync(ct));
    }
}
