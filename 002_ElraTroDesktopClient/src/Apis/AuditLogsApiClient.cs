/*
 * Wraps the company-scoped audit-log HTTP endpoints. Each method builds a relative URL under
 * api/v1/companies/{companyId}/audit-logs and sends a GET through the injected HttpClient. A
 * non-success status becomes an ApiException that carries the status code and the raw response
 * body. A successful body is read with ErpJson.ReadErpJsonAsync. Optional filters are appended
 * only when set, so an omitted filter sends no query parameter at all.
 */
using System.Globalization;
using System.Net.Http;

using BranoRel.Application.Features.AuditLogs.Dtos;
using BranoRel.Application.Features.AuditLogs.Queries;

namespace ElraTro.Desktop.Client.Apis;

internal class AuditLogsApiClient : IAuditLogsApi
{
    /// <summary>
    /// The URLs below are relative and have no leading slash, so they resolve against the client's
    /// BaseAddress, which must be set by whoever builds this HttpClient.
    /// </summary>
    private readonly HttpClient _client;

    public AuditLogsApiClient(HttpClient client)
    {
        _client = client;
    }

    public async Task<AuditLogPageDto> GetAuditLogsAsync(
        Guid companyId,
        Guid? userId = null,
        string? entityName = null,
        string? action = null,
        DateOnly? fromDate = null,
        DateOnly? toDate = null,
        int page = 1,
        int pageSize = 50,
        CancellationToken ct = default)
    {
        // Paging is always sent and is not validated here. For example, page 2 with the default
        // size gives "?page=2&pageSize=50", and a page of 0 is passed on unchanged.
        var url = $"api/v1/companies/{companyId}/audit-logs?page={page}&pageSize={pageSize}";
        if (userId != null)
        {
            url += $"&userId={userId}";
        }

        // Blank or whitespace-only names count as absent. Values are escaped, so a name containing
        // a space is sent with %20 in its place.
        if (!string.IsNullOrWhiteSpace(entityName))
        {
            url += "&entityName=" + Uri.EscapeDataString(entityName);
        }

        if (!string.IsNullOrWhiteSpace(action))
        {
            url += "&action=" + Uri.EscapeDataString(action);
        }

        if (fromDate != null)
        {
            // The date is sent as a four-digit year, two-digit month and two-digit day joined by
            // dashes. The format specifier is applied to the underlying DateOnly.
            url += $"&fromDate={fromDate:yyyy-MM-dd}";
        }

        if (toDate != null)
        {
            url += $"&toDate={toDate:yyyy-MM-dd}";
        }

        var response = await _client.GetAsync(url, ct);
        if (!response.IsSuccessStatusCode)
        {
            // The body is read before throwing so the caller can show the server's own error text.
            var content = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Failed to get audit logs", content);
        }

        return (await ErpJson.ReadErpJsonAsync<AuditLogPageDto>(response.Content, ct))!;
    }

    public async Task<AuditChangesDto> GetChangesAsync(
        Guid companyId,
        DateOnly? fromDate = null,
        DateOnly? toDate = null,
        string? entityName = null,
        bool onlyMajor = false,
        decimal majorPercent = 10m,
        CancellationToken ct = default)
    {
        // onlyMajor is written as a lowercase literal because bool.ToString() yields "True".
        // majorPercent uses the invariant culture so the decimal separator is always a dot, giving
        // 12.5 rather than "12,5" under a comma-decimal culture.
        var url =
            $"api/v1/companies/{companyId}/audit-logs/changes?onlyMajor={(onlyMajor ? "true" : "false")}&majorPercent={majorPercent.ToString(CultureInfo.InvariantCulture)}";

        if (!string.IsNullOrWhiteSpace(entityName))
        {
            url += "&entityName=" + Uri.EscapeDataString(entityName);
        }

        if (fromDate != null)
        {
            url += $"&fromDate={fromDate:yyyy-MM-dd}";
        }

        if (toDate != null)
        {
            url += $"&toDate={toDate:yyyy-MM-dd}";
        }

        var response = await _client.GetAsync(url, ct);
        if (!response.IsSuccessStatusCode)
        {
            var content = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Failed to get the audit changes", content);
        }

        return (await ErpJson.ReadErpJsonAsync<AuditChangesDto>(response.Content, ct))!;
    }

    public async Task<IReadOnlyList<string>> GetEntityNamesAsync(
        Guid companyId,
        CancellationToken ct = default)
    {
        var response =
            await _client.GetAsync($"api/v1/companies/{companyId}/audit-logs/entity-names", ct);
        if (!response.IsSuccessStatusCode)
        {
            var content = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Failed to get audit entity names", content);
        }

        var names = await ErpJson.ReadErpJsonAsync<IReadOnlyList<string>>(response.Content, ct);
        // A JSON null body is turned into an empty list, so callers can enumerate the result
        // without a null check.
        return names ?? Array.Empty<string>();
    }
}
