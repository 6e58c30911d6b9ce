/*
 * Wraps the server's Tally import endpoints for one company behind typed async calls. XML-taking
 * methods come in pairs: the string overload encodes the text as UTF-8 and passes the bytes to the
 * byte-array overload, which uploads them as a multipart file part named "file". The other methods
 * either GET with query parameters or POST a JSON request body. Every call follows the same path:
 * build the relative URL, send it through the shared HttpClient, throw ApiException with the
 * response body on a non-success status, and otherwise read the body through ErpJson, throwing
 * when that yields null.
 */
using System.Net;
using System.Net.Http.Json;
using BranoRel.Application.Features.TallyImport.Dtos;

namespace ElraTro.Desktop.Client.Apis;

/// <summary>
/// Holds no state besides the injected client, so each call is independent and calls may be made in
/// any order.
/// </summary>
public class TallyImportApiClient : ITallyImportApi
{
    /// <summary>
    /// Relative URLs like "api/v1/..." are used throughout, so this client must be configured with
    /// a base address for requests to resolve.
    /// </summary>
    private readonly HttpClient _client;

    public TallyImportApiClient(HttpClient client)
    {
        _client = client;
    }

    /// <summary>
    /// Converts the text to UTF-8 bytes before delegating. The server therefore receives UTF-8
    /// regardless of any encoding named inside the XML prolog.
    /// </summary>
    public Task<TallyMastersImportResultDto> ImportMastersXmlAsync(Guid companyId, string xmlContent, string fileName = "masters.xml", bool? ledgerOnly = null, CancellationToken ct = default)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(xmlContent);
        return ImportMastersAsync(companyId, bytes, fileName, ledgerOnly, ct);
    }

    public async Task<TallyMastersImportResultDto> ImportMastersAsync(Guid companyId, byte[] xmlBytes, string fileName = "masters.xml", bool? ledgerOnly = null, CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/tally-import/masters";
        // Sent only when the caller sets it, so null leaves the server default in force.
        // bool.ToString() yields "True" or "False", which is lowercased, e.g. true becomes
        // "?ledgerOnly=true".
        if (ledgerOnly.HasValue)
            url += $"?ledgerOnly={ledgerOnly.Value.ToString().ToLowerInvariant()}";

        // Both contents are disposed when the method returns. This happens only after the response
        // has been awaited, so the upload is complete by then.
        using var content = new MultipartFormDataContent();
        using var fileContent = new ByteArrayContent(xmlBytes);
        fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/xml");
        // The part name "file" and the passed file name are what the server sees as the uploaded
        // form field and its file name.
        content.Add(fileContent, "file", fileName);
        var response = await _client.PostAsync(url, content, ct);
        // On failure the raw response body is read as text and carried in the exception, so server
        // error details reach the caller.
        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Failed to import Tally masters", err);
        }
        // A success status whose body deserializes to null is reported as a client-built 500 error
        // rather than returning null.
        return await ErpJson.ReadErpJsonAsync<TallyMastersImportResultDto>(response.Content, ct)
            ?? throw new ApiException(HttpStatusCode.InternalServerError, "Empty response from import masters", null);
    }

    public Task<TallyVouchersAnalysisDto> AnalyzeVouchersXmlAsync(Guid companyId, string xmlContent, string fileName = "vouchers.xml", CancellationToken ct = default)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(xmlContent);
        return AnalyzeVouchersAsync(companyId, bytes, fileName, ct);
    }

    /// <summary>
    /// Unlike the import calls, this endpoint takes no query options, only the uploaded file.
    /// </summary>
    public async Task<TallyVouchersAnalysisDto> AnalyzeVouchersAsync(Guid companyId, byte[] xmlBytes, string fileName = "vouchers.xml", CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/tally-import/vouchers/analyze";

        using var content = new MultipartFormDataContent();
        using var fileContent = new ByteArrayContent(xmlBytes);
        fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/xml");
        content.Add(fileContent, "file", fileName);

        var response = await _client.PostAsync(url, content, ct);
        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Failed to analyze Tally vouchers", err);
        }

        return await ErpJson.ReadErpJsonAsync<TallyVouchersAnalysisDto>(response.Content, ct)
            ?? throw new ApiException(HttpStatusCode.InternalServerError, "Empty response from analyze vouchers", null);
    }

    /// <summary>
    /// String overload for the voucher import; it only encodes to UTF-8 and forwards every option
    /// unchanged.
    /// </summary>
    public Task<TallyVouchersImportResultDto> ImportVouchersXmlAsync(
        Guid companyId,
        string xmlContent,
        string fileName = "vouchers.xml",
        DateOnly? auditFrom = null,
        DateOnly? auditTo = null,
        string? audit = null,
        bool? ledgerOnly = null,
        CancellationToken ct = default)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(xmlContent);
        return ImportVouchersAsync(companyId, bytes, fileName, auditFrom, auditTo, audit, ledgerOnly, ct);
    }

    public async Task<TallyVouchersImportResultDto> ImportVouchersAsync(
        Guid companyId,
        byte[] xmlBytes,
        string fileName = "vouchers.xml",
        DateOnly? auditFrom = null,
        DateOnly? auditTo = null,
        string? audit = null,
        bool? ledgerOnly = null,
        CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/tally-import/vouchers";
        // The URL is assembled in a builder so optional parameters can be added in any
        // combination.
        var sb = new System.Text.StringBuilder(url);
        var hasQuery = false;
        // The local Append puts '?' before the first parameter and '&' before later ones by
        // flipping hasQuery. For example, auditTo and ledgerOnly set yields
        // "...vouchers?auditTo=2024-03-31&ledgerOnly=false".
        void Append(string name, string val) { sb.Append(hasQuery ? '&' : '?').Append(name).Append('=').Append(val); hasQuery = true; }
        // Dates go out as ISO yyyy-MM-dd. The dashes are literals in a custom format, so the
        // current culture does not change them.
        if (auditFrom.HasValue) Append("auditFrom", auditFrom.Value.ToString("yyyy-MM-dd"));
        if (auditTo.HasValue) Append("auditTo", auditTo.Value.ToString("yyyy-MM-dd"));
        // Null, empty or whitespace-only audit text is omitted. Other text is percent-escaped so
        // characters like '&' or spaces cannot break the query.
        if (!string.IsNullOrWhiteSpace(audit)) Append("audit", Uri.EscapeDataString(audit!));
        // Lowercased for the same reason as in the masters import: "True" becomes "true".
        if (ledgerOnly.HasValue) Append("ledgerOnly", ledgerOnly.Value.ToString().ToLowerInvariant());
        url = sb.ToString();

        using var content = new MultipartFormDataContent();
        using var fileContent = new ByteArrayContent(xmlBytes);
        fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/xml");
        content.Add(fileContent, "file", fileName);
        var response = await _client.PostAsync(url, content, ct);
        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Failed to import Tally vouchers", err);
        }
        return await ErpJson.ReadErpJsonAsync<TallyVouchersImportResultDto>(response.Content, ct)
            ?? throw new ApiException(HttpStatusCode.InternalServerError, "Empty response from import vouchers", null);
    }

    /// <summary>
    /// Plain GET with no parameters beyond the company id in the path.
    /// </summary>
    public async Task<TallyErpVoucherRangeDto> GetErpVoucherRangeAsync(Guid companyId, CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/tally-import/vouchers/parity-audit/range";
        var response = await _client.GetAsync(url, ct);
        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Failed to load ERP voucher range", err);
        }

        return await ErpJson.ReadErpJsonAsync<TallyErpVoucherRangeDto>(response.Content, ct)
            ?? throw new ApiException(HttpStatusCode.InternalServerError, "Empty response from voucher range", null);
    }

    /// <summary>
    /// The request object is serialized as the JSON body by PostAsJsonAsync, while the response is
    /// read with ErpJson like every other call.
    /// </summary>
    public async Task<TallyParityApplyResultDto> CancelVouchersNotInTallyAsync(Guid companyId, TallyParityCancelRequest request, CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/tally-import/vouchers/parity-audit/cancel";
        var response = await _client.PostAsJsonAsync(url, request, ct);
        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Failed to cancel vouchers not in Tally", err);
        }

        return await ErpJson.ReadErpJsonAsync<TallyParityApplyResultDto>(response.Content, ct)
            ?? throw new ApiException(HttpStatusCode.InternalServerError, "Empty response from cancel vouchers", null);
    }

    /// <summary>
    /// Same JSON-body pattern as the cancel call, posted to the report endpoint.
    /// </summary>
    public async Task<TallyParityReportResultDto> ReportParityIssuesAsync(Guid companyId, TallyParityReportRequest request, CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/tally-import/vouchers/parity-audit/report";
        var response = await _client.PostAsJsonAsync(url, request, ct);
        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Failed to report parity issues", err);
        }

        return await ErpJson.ReadErpJsonAsync<TallyParityReportResultDto>(response.Content, ct)
            ?? throw new ApiException(HttpStatusCode.InternalServerError, "Empty response from report parity issues", null);
    }

    public async Task<TallySyncIssueListDto> GetSyncIssuesAsync(
        Guid companyId,
        string? status = null,
        string? kind = null,
        DateOnly? from = null,
        DateOnly? to = null,
        string? search = null,
        int skip = 0,
        int take = 200,
        CancellationToken ct = default)
    {
        // skip and take are always sent, defaulting to 0 and 200, so the query string already
        // starts with '?'. Every optional filter is therefore appended with '&'.
        var url = new System.Text.StringBuilder($"api/v1/companies/{companyId}/tally-import/sync-issues?skip={skip}&take={take}");
        // Blank filters are dropped, not sent as empty values. Text filters are escaped, e.g. a
        // search of "a b" is sent as "a%20b".
        if (!string.IsNullOrWhiteSpace(status)) url.Append($"&status={Uri.EscapeDataString(status)}");
        if (!string.IsNullOrWhiteSpace(kind)) url.Append($"&kind={Uri.EscapeDataString(kind)}");
        // The interpolation format string gives the same yyyy-MM-dd form as the voucher import
        // dates.
        if (from.HasValue) url.Append($"&from={from.Value:yyyy-MM-dd}");
        if (to.HasValue) url.Append($"&to={to.Value:yyyy-MM-dd}");
        if (!string.IsNullOrWhiteSpace(search)) url.Append($"&search={Uri.EscapeDataString(search)}");
        var response = await _client.GetAsync(url.ToString(), ct);
        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Failed to load Tally sync issues", err);
        }
        return await ErpJson.ReadErpJsonAsync<TallySyncIssueListDto>(response.Content, ct)
            ?? throw new ApiException(HttpStatusCode.InternalServerError, "Empty response from sync issues", null);
    }

    /// <summary>
    /// Posts the update request as JSON; the result describes the action's outcome as the server
    /// returns it.
    /// </summary>
    public async Task<TallySyncIssueActionResultDto> UpdateSyncIssuesAsync(
        Guid companyId,
        UpdateTallySyncIssuesRequest request,
        CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/tally-import/sync-issues/update";
        var response = await _client.PostAsJsonAsync(url, request, ct);
        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Failed to update Tally sync issues", err);
        }
        return await ErpJson.ReadErpJsonAsync<TallySyncIssueActionResultDto>(response.Content, ct)
            ?? throw new ApiException(HttpStatusCode.InternalServerError, "Empty response from update sync issues", null);
    }

    /// <summary>
    /// Encodes to UTF-8 and forwards apply and ledgerOnly unchanged to the byte-array overload.
    /// </summary>
    public Task<TallyMastersAuditDto> AuditMastersXmlAsync(Guid companyId, string xmlContent, string fileName = "masters.xml", bool apply = false, bool? ledgerOnly = null, CancellationToken ct = default)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(xmlContent);
        return AuditMastersAsync(companyId, bytes, fileName, apply, ledgerOnly, ct);
    }

    public async Task<TallyMastersAuditDto> AuditMastersAsync(Guid companyId, byte[] xmlBytes, string fileName = "masters.xml", bool apply = false, bool? ledgerOnly = null, CancellationToken ct = default)
    {
        // apply is a plain bool, so it is always sent, as "false" by default. Because it opens the
        // query, ledgerOnly below is joined with '&', e.g. "?apply=true&ledgerOnly=false".
        var url = $"api/v1/companies/{companyId}/tally-import/masters/parity-audit?apply={apply.ToString().ToLowerInvariant()}";
        if (ledgerOnly.HasValue)
            url += $"&ledgerOnly={ledgerOnly.Value.ToString().ToLowerInvariant()}";

        using var content = new MultipartFormDataContent();
        using var fileContent = new ByteArrayContent(xmlBytes);
        fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/xml");
        content.Add(fileContent, "file", fileName);

        // Same multipart upload as the masters import, posted to the parity-audit endpoint with
        // the query options above.
        var response = await _client.PostAsync(url, content, ct);
        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Failed to audit Tally masters", err);
        }

        return await ErpJson.ReadErpJsonAsync<TallyMastersAuditDto>(response.Content, ct)
            ?? throw new ApiException(HttpStatusCode.InternalServerError, "Empty response from audit masters", null);
    }
}
