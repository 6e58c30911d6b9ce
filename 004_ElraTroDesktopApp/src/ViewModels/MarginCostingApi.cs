/*
 * Each public call builds a route under a per-company reports path, sends a GET or a PUT, and
 * passes the response to ReadAsync. ReadAsync either deserializes the body into the requested
 * record or throws an InvalidOperationException carrying a readable message. The shared serializer
 * options are used both to write the PUT body and to read every answer.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// The margin costing method and the per-item margin explanation. It carries its own JSON reader
/// and the JsonException escape valve, and a 404 says "update the server", a 403 says which right
/// is missing.
/// The answer is never stored here - open, change, open again shows what the settings now say.
/// </summary>
public static class MarginCostingApi
{
    private static string Base(Guid companyId)
        => $"api/v1/companies/{companyId}/reports";

    /// <summary>
    /// Web defaults write the anonymous body with camelCase names and match JSON names to record
    /// properties regardless of case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static async Task<MarginCostingInfo> GetAsync(HttpClient http, Guid companyId)
    {
        using var response = await http.GetAsync($"{Base(companyId)}/margin-costing");
        return await ReadAsync<MarginCostingInfo>(response);
    }

    public static async Task<MarginCostingInfo> SetAsync(
        HttpClient http, Guid companyId, string method, string productionCost)
    {
        using var response = await http.PutAsJsonAsync(
            $"{Base(companyId)}/margin-costing",
            new { method, productionCost },
            Json);
        return await ReadAsync<MarginCostingInfo>(response);
    }

    public static async Task<MarginExplainInfo> ExplainAsync(
        HttpClient http, Guid companyId, Guid stockItemId, DateOnly from, DateOnly to)
    {
        using var response = await http.GetAsync(
            $"{Base(companyId)}/margin-explain/{stockItemId}?fromDate={from:yyyy-MM-dd}&toDate={to:yyyy-MM-dd}");
        return await ReadAsync<MarginExplainInfo>(response);
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response)
    {
        // The body is read before the status check so the error path and the success path use the
        // same text.
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var detail = text;
            try
            {
                // A string "detail" property is preferred, then a string "title" property; any
                // other shape keeps the raw body as the detail.
                using var doc = JsonDocument.Parse(text);
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    if (doc.RootElement.TryGetProperty("detail", out var d)
                        && d.ValueKind == JsonValueKind.String)
                        detail = d.GetString() ?? text;
                    else if (doc.RootElement.TryGetProperty("title", out var t)
                             && t.ValueKind == JsonValueKind.String)
                        detail = t.GetString() ?? text;
                }
            }
            catch (JsonException) { /* not JSON: the raw text says what happened */ }

            // For 403 and 404 the fixed messages replace whatever the body said. For any other
            // failure, an empty or blank detail falls back to the status code, so a bare 500 reads
            // "The server answered 500."
            var message = response.StatusCode switch
            {
                HttpStatusCode.Forbidden => "Your role is not allowed to do this (Companies.Manage is needed to change the margin method).",
                HttpStatusCode.NotFound => "The server does not have this yet - update the server (Apply-Update-On-VPS) and try again.",
                _ => string.IsNullOrWhiteSpace(detail)
                    ? $"The server answered {(int)response.StatusCode}."
                    : detail,
            };
            throw new InvalidOperationException(message);
        }

        // A body that is the JSON literal null deserializes to null and is reported as an empty
        // answer.
        return JsonSerializer.Deserialize<T>(text, Json)
               ?? throw new HttpRequestException("The server sent an empty answer.");
    }
}
