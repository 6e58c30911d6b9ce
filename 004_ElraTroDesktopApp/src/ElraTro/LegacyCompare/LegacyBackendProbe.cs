/*
 * Sends a raw request to a legacy backend endpoint and sums up its JSON reply as a status, a total
 * and a row count, turning every failure into a -1 result. The synchronous probe wraps the async
 * service by blocking on it.
 */
using System.Text.Json;

namespace ElraTro.LegacyCompare;

public enum ProbeKind
{
    DropDown = 1,
    Grid = 2
}

public sealed class LegacyBackendProbeService
{
    /// <summary>
    /// Any failure, including missing "data" or bad JSON, returns -1 for StatusCode, TotalCount and
    /// RowCount with the message in ErrorBody instead of throwing.
    /// </summary>
    public async Task<LegacyProbeResult> ExecuteAsync(
        LegacyBackendProbeRequest r, LegacyBackendProbeTarget t, string body,
        string? cookie, string? auth, CancellationToken ct = default)
    {
        try
        {
            var (code, json) = await r.RequestRawAsync(
                t.Method, t.Path, body: body, token: null, cookie: cookie, auth: auth, ct: ct);
            using var doc = JsonDocument.Parse(json);
            var data = doc.RootElement.GetProperty("data");
            // Uses the reply's "total" when it has one; otherwise an array "data" counts its own
            // elements, so three rows give a total of 3, and a non-array "data" gives 0.
            var total = doc.RootElement.TryGetProperty("total", out var tv)
                ? tv.GetInt64()
                : (data.ValueKind == JsonValueKind.Array ? data.GetArrayLength() : 0);
            // ErrorBody holds the raw reply even on success, and TotalSource is true only when
            // "data" is not an array.
            return new LegacyProbeResult(
                StatusCode: code,
                TotalCount: total,
                RowCount: data.ValueKind == JsonValueKind.Array ? data.GetArrayLength() : 0,
                TotalSource: data.ValueKind != JsonValueKind.Array,
                ErrorBody: json);
        }
        catch (Exception ex)
        {
            return new LegacyProbeResult(StatusCode: -1, TotalCount: -1, RowCount: -1,
                TotalSource: false, ErrorBody: ex.Message);
        }
    }
}

public sealed class LegacySingleTotalProbe
{
    public LegacyProbeResult Execute(
        LegacyBackendProbeRequest r, LegacyBackendProbeTarget t, string body,
        string? cookie = null, string? auth = null)
        => new LegacyBackendProbeService().ExecuteAsync(r, t, body, cookie, auth)
                                         .GetAwaiter().GetResult();
}
