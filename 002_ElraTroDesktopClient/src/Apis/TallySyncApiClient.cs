/*
 * Exposes the server's tally-sync HTTP routes through ITallySyncApi, with one async method per
 * route, all sharing the injected HttpClient and resolving relative URLs against it. Each method
 * builds a route under api/v1 and sends a GET, POST or PUT, with a JSON body only where a DTO or
 * command is passed. On a non-success status it reads the body as text and throws ApiException
 * with the status, a fixed message and that text. Successful bodies are read with
 * ReadErpJsonAsync. List endpoints turn a null result into an empty array, while single-object
 * endpoints treat null as an error and throw an ApiException coded 500. The class keeps no state
 * besides the client, so it imposes no order on the calls.
 */
using System.Net.Http.Json;
using System.Text;
using BranoRel.Application.Features.TallyImport.Commands;
using BranoRel.Application.Features.TallyImport.Dtos;
using BranoRel.Application.Features.TallyImport.Queries;

namespace ElraTro.Desktop.Client.Apis;

public class TallySyncApiClient : ITallySyncApi
{
    /// <summary>
    /// Never disposed here; whoever supplies the client owns its lifetime, base address and
    /// headers, and every method below sends through it.
    /// </summary>
    private readonly HttpClient _client;

    public TallySyncApiClient(HttpClient client)
    {
        _client = client;
    }

    public async Task<IReadOnlyList<SyncableCompanyDto>> GetSyncableCompaniesAsync(bool onlyConfigured = false, CancellationToken ct = default)
    {
        // bool.ToString yields "True" or "False", so it is lowercased to send true or false, e.g.
        // the default produces onlyConfigured=false.
        var url = $"api/v1/tally-sync/syncable-companies?onlyConfigured={onlyConfigured.ToString().ToLowerInvariant()}";

        var response = await _client.GetAsync(url, ct);
        if (!response.IsSuccessStatusCode)
        {
            // The error body is read before throwing so the server's explanation travels with the
            // ApiException; every method below repeats this pattern with its own message.
            var error = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Failed to load syncable companies", error);
        }

        var result = await response.Content.ReadErpJsonAsync<IReadOnlyList<SyncableCompanyDto>>(ct);
        // A null payload becomes an empty array, so callers can enumerate the result without a
        // null check.
        return result ?? Array.Empty<SyncableCompanyDto>();
    }

    public async Task<TallySyncConfigurationDto> EnableSyncAsync(Guid companyId, bool enabled = true, string? tallyCompanyName = null, CancellationToken ct = default)
    {
        // The companyId Guid is written in its default hyphenated form directly into the path, and
        // enabled is lowercased the same way as onlyConfigured above.
        var urlBuilder = new StringBuilder($"api/v1/companies/{companyId}/tally-sync/enable-sync?enabled={enabled.ToString().ToLowerInvariant()}");
        // Null, empty or whitespace-only names are left out entirely rather than sent as an empty
        // parameter. Other names are escaped, e.g. "A & B" becomes A%20%26%20B, so an ampersand in
        // the name cannot split the query.
        if (!string.IsNullOrWhiteSpace(tallyCompanyName))
        {
            urlBuilder.Append($"&tallyCompanyName={Uri.EscapeDataString(tallyCompanyName)}");
        }

        // POST with a null body: every input for this route travels in the query string.
        var response = await _client.PostAsync(urlBuilder.ToString(), null, ct);

        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Failed to update enable-sync status", error);
        }

        var result = await response.Content.ReadErpJsonAsync<TallySyncConfigurationDto>(ct);
        // Unlike the list endpoints, a missing object counts as a failure and surfaces as a
        // 500-coded ApiException with no body text.
        return result ?? throw new ApiException(System.Net.HttpStatusCode.InternalServerError, "Empty response from enable-sync", null);
    }

    /// <summary>
    /// GET of the license status for one company, using the same error and null handling as the
    /// other single-object calls.
    /// </summary>
    public async Task<TallyLicenseStatusDto> GetLicenseStatusAsync(Guid companyId, CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/tally-sync/license-status";

        var response = await _client.GetAsync(url, ct);

        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Failed to load Tally license status", error);
        }

        var result = await response.Content.ReadErpJsonAsync<TallyLicenseStatusDto>(ct);
        return result ?? throw new ApiException(System.Net.HttpStatusCode.InternalServerError, "Empty response from license status", null);
    }

    /// <summary>
    /// Reads the same config route that UpdateConfigurationAsync writes with PUT.
    /// </summary>
    public async Task<TallySyncConfigurationDto> GetConfigurationAsync(Guid companyId, CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/tally-sync/config";

        var response = await _client.GetAsync(url, ct);

        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Failed to load Tally sync configuration", error);
        }

        var result = await response.Content.ReadErpJsonAsync<TallySyncConfigurationDto>(ct);
        return result ?? throw new ApiException(System.Net.HttpStatusCode.InternalServerError, "Empty response from get config", null);
    }

    public async Task<TallySyncConfigurationDto> UpdateConfigurationAsync(Guid companyId, UpdateTallySyncConfigurationDto dto, CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/tally-sync/config";

        // The whole dto is serialized as the JSON body of a PUT, and the stored configuration is
        // read back from the response.
        var response = await _client.PutAsJsonAsync(url, dto, ct);

        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Failed to update Tally sync configuration", error);
        }

        var result = await response.Content.ReadErpJsonAsync<TallySyncConfigurationDto>(ct);
        return result ?? throw new ApiException(System.Net.HttpStatusCode.InternalServerError, "Empty response from update config", null);
    }

    public async Task<TallyConnectionTestResultDto> TestConnectionAsync(Guid companyId, string tallyServerUrl, CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/tally-sync/test-connection";
        // The server URL to test is not placed in the query string; it is wrapped in a
        // TestTallyConnectionCommand and sent as the JSON body.
        var command = new TestTallyConnectionCommand(tallyServerUrl);

        var response = await _client.PostAsJsonAsync(url, command, ct);

        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Failed to test Tally connection", error);
        }

        var result = await response.Content.ReadErpJsonAsync<TallyConnectionTestResultDto>(ct);
        return result ?? throw new ApiException(System.Net.HttpStatusCode.InternalServerError, "Empty response from test connection", null);
    }

    public async Task<TallySyncExecutionResultDto> SyncNowAsync(Guid companyId, string syncType = "Full", DateTime? fromDate = null, DateTime? toDate = null, CancellationToken ct = default)
    {
        // syncType is free text and defaults to "Full", so it is escaped before it goes into the
        // query.
        var urlBuilder = new StringBuilder($"api/v1/companies/{companyId}/tally-sync/sync-now?syncType={Uri.EscapeDataString(syncType)}");
        if (fromDate.HasValue)
        {
            // Only the date part is sent, in yyyy-MM-dd form, so any time of day on the DateTime
            // is dropped. Each bound that is null leaves its parameter out, which lets the caller
            // send one bound, both or neither.
            urlBuilder.Append($"&fromDate={fromDate.Value:yyyy-MM-dd}");
        }
        if (toDate.HasValue)
        {
            urlBuilder.Append($"&toDate={toDate.Value:yyyy-MM-dd}");
        }

        var response = await _client.PostAsync(urlBuilder.ToString(), null, ct);

        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Failed to execute Tally sync now", error);
        }

        var result = await response.Content.ReadErpJsonAsync<TallySyncExecutionResultDto>(ct);
        return result ?? throw new ApiException(System.Net.HttpStatusCode.InternalServerError, "Empty response from sync now", null);
    }

    /// <summary>
    /// Sends dryRun=true unless the caller passes false explicitly; the flag is the only input
    /// besides the company id.
    /// </summary>
    public async Task<DuplicateVoucherCleanupResultDto> CleanupDuplicateVouchersAsync(Guid companyId, bool dryRun = true, CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/tally-sync/cleanup-duplicate-vouchers?dryRun={dryRun.ToString().ToLowerInvariant()}";

        var response = await _client.PostAsync(url, null, ct);

        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Failed to execute duplicate voucher cleanup", error);
        }

        var result = await response.Content.ReadErpJsonAsync<DuplicateVoucherCleanupResultDto>(ct);
        return result ?? throw new ApiException(System.Net.HttpStatusCode.InternalServerError, "Empty response from cleanup duplicate vouchers", null);
    }

    public async Task<IReadOnlyList<TallySyncLogDto>> GetLogsAsync(Guid companyId, int limit = 50, CancellationToken ct = default)
    {
        // limit is not validated here and goes into the query exactly as given, including zero or
        // negative values; the default is 50.
        var url = $"api/v1/companies/{companyId}/tally-sync/logs?limit={limit}";

        var response = await _client.GetAsync(url, ct);
        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Failed to load Tally sync logs", error);
        }

        // As with the company list, a null payload becomes an empty array instead of an error.
        var result = await response.Content.ReadErpJsonAsync<IReadOnlyList<TallySyncLogDto>>(ct);
        return result ?? Array.Empty<TallySyncLogDto>();
    }

    public async Task<TallySyncSummaryReportDto> GetSummaryReportAsync(Guid companyId, Guid? logId = null, CancellationToken ct = default)
    {
        var urlBuilder = new StringBuilder($"api/v1/companies/{companyId}/tally-sync/summary-report");
        // logId is the only possible query parameter, hence "?" rather than "&". Without it the
        // URL carries no query string at all.
        if (logId.HasValue)
        {
            urlBuilder.Append($"?logId={logId.Value}");
        }

        var response = await _client.GetAsync(urlBuilder.ToString(), ct);

        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Failed to load Tally sync summary report", error);
        }

        var result = await response.Content.ReadErpJsonAsync<TallySyncSummaryReportDto>(ct);
        return result ?? throw new ApiException(System.Net.HttpStatusCode.InternalServerError, "Empty response from summary report", null);
    }

    /// <summary>
    /// GET with no parameters beyond the company id in the path.
    /// </summary>
    public async Task<TallyExportSummaryDto> GetExportSummaryAsync(Guid companyId, CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/tally-sync/export-summary";
        var response = await _client.GetAsync(url, ct);

        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Failed to load Tally export summary", error);
        }

        var result = await response.Content.ReadErpJsonAsync<TallyExportSummaryDto>(ct);
        return result ?? throw new ApiException(System.Net.HttpStatusCode.InternalServerError, "Empty response from export summary", null);
    }

    public async Task<TallyExportExecutionResultDto> ExportToTallyAsync(Guid companyId, PushToTallyRequestDto request, CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/tally-sync/export-to-tally";
        
        // The caller's PushToTallyRequestDto is sent as the JSON body unchanged; no fields are
        // checked on this side.
        var response = await _client.PostAsJsonAsync(url, request, ct);

        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Failed to push export to Tally", error);
        }

        var result = await response.Content.ReadErpJsonAsync<TallyExportExecutionResultDto>(ct);
        return result ?? throw new ApiException(System.Net.HttpStatusCode.InternalServerError, "Empty response from export to Tally", null);
    }

    public async Task<TallyExportXmlFileDto> DownloadXmlAsync(Guid companyId, string exportType = "All", DateTime? fromDate = null, DateTime? toDate = null, bool withoutInventory = false, bool includeImported = false, CancellationToken ct = default)
    {
        // raw=false is always sent. The optional flags below are appended only when true, so a
        // false value leaves its parameter absent rather than sending =false.
        var urlBuilder = new StringBuilder($"api/v1/companies/{companyId}/tally-sync/download-xml?exportType={Uri.EscapeDataString(exportType)}&raw=false");
        if (fromDate.HasValue)
        {
            // The date bounds follow the same yyyy-MM-dd, omit-when-null rule as SyncNowAsync.
            urlBuilder.Append($"&fromDate={fromDate.Value:yyyy-MM-dd}");
        }
        if (toDate.HasValue)
        {
            urlBuilder.Append($"&toDate={toDate.Value:yyyy-MM-dd}");
        }
        if (withoutInventory)
        {
            urlBuilder.Append("&withoutInventory=true");
        }
        if (includeImported)
        {
            urlBuilder.Append("&includeImported=true");
        }

        var response = await _client.GetAsync(urlBuilder.ToString(), ct);

        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Failed to download Tally export XML", error);
        }

        // The response is read as a JSON TallyExportXmlFileDto, not as raw file bytes, so it is
        // subject to the same null check as the other single-object calls.
        var result = await response.Content.ReadErpJsonAsync<TallyExportXmlFileDto>(ct);
        return result ?? throw new ApiException(System.Net.HttpStatusCode.InternalServerError, "Empty response from download XML", null);
    }
}
