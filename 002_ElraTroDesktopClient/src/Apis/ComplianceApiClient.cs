/*
 * Calls the server's compliance endpoints through the injected HttpClient. Each method builds a
 * relative URL under api/v1/companies/{companyId}, sends one GET or POST, and turns the reply into
 * a DTO, a file or nothing. Report queries carry the date range as yyyy-MM-dd and may add a GSTIN
 * through GstinQuery. POST bodies go through ErpJson.PostAsErpJsonAsync, and replies are read with
 * ReadErpJsonAsync. Most failed statuses become an ApiException, built either by
 * ApiException.FromAsync or from the raw body text; the GSTIN list and the session status are the
 * exceptions. The class keeps no state beyond the client, so the calls are independent of each
 * other.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Compliance.Dtos;
using BranoRel.Application.Features.Vouchers.Dtos;

namespace ElraTro.Desktop.Client.Apis;

public class ComplianceApiClient : IComplianceApi
{
    /// <summary>
    /// The URLs below are relative, so they only resolve if this client has a BaseAddress. Without
    /// one, HttpClient throws InvalidOperationException.
    /// </summary>
    private readonly HttpClient _client;

    public ComplianceApiClient(HttpClient client)
    {
        _client = client;
    }

    /// <summary>
    /// The fragment starts with '&amp;', so it only fits after a URL that already has a '?' query.
    /// A null, empty or whitespace GSTIN adds nothing. Otherwise the value is trimmed and escaped,
    /// so " AB 12 " becomes "&amp;gstin=AB%2012".
    /// </summary>
    private static string GstinQuery(string? gstin) => !string.IsNullOrWhiteSpace(gstin) ? $"&gstin={Uri.EscapeDataString(gstin.Trim())}" : string.Empty;

    public async Task<List<GstinOptionDto>> GetGstinsAsync(Guid companyId, CancellationToken ct = default)
    {
        using var response = await _client.GetAsync($"api/v1/companies/{companyId}/reports/gstins", ct);
        // A 404 gives an empty list instead of an error, so callers see no GSTINs. Every other
        // failed status throws.
        if (response.StatusCode == HttpStatusCode.NotFound) return new List<GstinOptionDto>();
        if (!response.IsSuccessStatusCode) throw await ApiException.FromAsync(response, "Could not load the company's GSTINs", ct);
        // A JSON null body also gives an empty list, so this method never returns null.
        return await response.Content.ReadErpJsonAsync<List<GstinOptionDto>>(ct) ?? new List<GstinOptionDto>();
    }

    public async Task<Gstr1Dto> GetGstr1Async(Guid companyId, DateOnly fromDate, DateOnly toDate, string? gstin = null, CancellationToken ct = default)
    {
        // The dates are formatted with a fixed yyyy-MM-dd pattern, and the optional GSTIN fragment
        // goes after toDate.
        var url = $"api/v1/companies/{companyId}/reports/gstr1?fromDate={fromDate:yyyy-MM-dd}&toDate={toDate:yyyy-MM-dd}{GstinQuery(gstin)}";
        var response = await _client.GetAsync(url, ct);
        if (!response.IsSuccessStatusCode)
        {
            // The error body is read as plain text and kept on the exception, so the server's
            // detail reaches the caller unparsed.
            var err = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Failed to load GSTR-1 return", err);
        }
        // A successful status whose JSON is null still throws. The 500 status on that exception is
        // set here on the client, not by the server.
        return await response.Content.ReadErpJsonAsync<Gstr1Dto>(ct) ?? throw new ApiException(HttpStatusCode.InternalServerError, "Empty GSTR-1 return response");
    }

    // Builds a GST return file (return path) from the company's data.
    // Returns the filename and the file's bytes.
    public async Task<(string FileName, byte[] Bytes)> DownloadGstFileAsync(Guid companyId, string returnPath, DateOnly fromDate, DateOnly toDate, string? gstin = null, CancellationToken ct = default)
    {
        // returnPath goes after reports/ as given, without escaping. The query is built the same
        // way as for GSTR-1.
        var url = $"api/v1/companies/{companyId}/reports/{returnPath}?fromDate={fromDate:yyyy-MM-dd}&toDate={toDate:yyyy-MM-dd}{GstinQuery(gstin)}";
        using var response = await _client.GetAsync(url, ct);
        if (!response.IsSuccessStatusCode) throw await ApiException.FromAsync(response, "Could not build the GST file", ct);
        // The filename* value (FileNameStar) is tried first and the plain filename second. If the
        // header or both values are missing, the name falls back to gst-return.
        var disposition = response.Content.Headers.ContentDisposition?.FileNameStar ?? response.Content.Headers.ContentDisposition?.FileName;
        // Surrounding double quotes are trimmed, because the plain filename can arrive quoted; a
        // value of "a.csv" inside quotes becomes a.csv.
        var name = (disposition ?? "gst-return").Trim('"');
        // The whole file is read into memory before the method returns.
        var bytes = await response.Content.ReadAsByteArrayAsync(ct);
        return (name, bytes);
    }

    // --- Fix GST data ---

    public async Task<BranoRel.Application.Features.Compliance.Gstr1Fix.GstFixResultDto> ApplyGstr1FixesAsync(
        Guid companyId,
        IReadOnlyList<BranoRel.Application.Features.Compliance.Gstr1Fix.GstVoucherFixInput> vouchers,
        IReadOnlyList<BranoRel.Application.Features.Compliance.Gstr1Fix.GstItemFixInput> items,
        CancellationToken ct = default)
    {
        // Both lists travel in one object body, so all voucher and item fixes go to the server in
        // a single request.
        var url = $"api/v1/companies/{companyId}/compliance/gstr1/fixes";
        var response = await ErpJson.PostAsErpJsonAsync(_client, url, new { vouchers, items }, ct);
        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Could not save the GST fixes", ct);
        // A null reply on success throws with a client-set 500, as in the report calls.
        return await response.Content.ReadErpJsonAsync<BranoRel.Application.Features.Compliance.Gstr1Fix.GstFixResultDto>(ct)
               ?? throw new ApiException(HttpStatusCode.InternalServerError, "Empty reply to the GST fixes");
    }

    public async Task<Gstr3bDto> GetGstr3bAsync(Guid companyId, DateOnly fromDate, DateOnly toDate, string? gstin = null, CancellationToken ct = default)
    {
        // This uses the same URL shape as GSTR-1 under gstr3b, including the optional GSTIN
        // fragment.
        var url = $"api/v1/companies/{companyId}/reports/gstr3b?fromDate={fromDate:yyyy-MM-dd}&toDate={toDate:yyyy-MM-dd}{GstinQuery(gstin)}";
        var response = await _client.GetAsync(url, ct);
        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Failed to load GSTR-3B return", err);
        }
        return await response.Content.ReadErpJsonAsync<Gstr3bDto>(ct) ?? throw new ApiException(HttpStatusCode.InternalServerError, "Empty GSTR-3B return response");
    }

    public async Task<Gstr2bReconciliationResultDto> ReconcileGstr2bAsync(Guid companyId, DateOnly fromDate, DateOnly toDate, IReadOnlyList<Gstr2bEntryDto> portalEntries, string? gstin = null, CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/reports/gstr2b-reconciliation";
        // Here the dates and the GSTIN travel in the JSON body, not the query, so GstinQuery is
        // not used. A blank GSTIN is sent as null, and any other value is trimmed.
        var requestDto = new
        {
            fromDate,
            toDate,
            portalEntries,
            gstin = string.IsNullOrWhiteSpace(gstin) ? null : gstin.Trim()
        };
        var response = await ErpJson.PostAsErpJsonAsync(_client, url, requestDto, ct);
        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "GSTR-2B reconciliation failed", err);
        }
        return await response.Content.ReadErpJsonAsync<Gstr2bReconciliationResultDto>(ct) ?? throw new ApiException(HttpStatusCode.InternalServerError, "Empty GSTR-2B reconciliation result");
    }

    public async Task<TdsTcsReportDto> GetTdsTcsAsync(Guid companyId, DateOnly fromDate, DateOnly toDate, CancellationToken ct = default)
    {
        // This call and the two register calls below take no GSTIN, so their queries end at
        // toDate.
        var url = $"api/v1/companies/{companyId}/reports/tds-tcs?fromDate={fromDate:yyyy-MM-dd}&toDate={toDate:yyyy-MM-dd}";
        var response = await _client.GetAsync(url, ct);
        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Failed to load TDS/TCS report", err);
        }
        return await response.Content.ReadErpJsonAsync<TdsTcsReportDto>(ct) ?? throw new ApiException(HttpStatusCode.InternalServerError, "Empty TDS/TCS report response");
    }

    public async Task<EInvoiceRegisterDto> GetEInvoiceRegisterAsync(Guid companyId, DateOnly fromDate, DateOnly toDate, CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/reports/e-invoice-register?fromDate={fromDate:yyyy-MM-dd}&toDate={toDate:yyyy-MM-dd}";
        var response = await _client.GetAsync(url, ct);
        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Failed to load e-Invoice register", err);
        }
        return await response.Content.ReadErpJsonAsync<EInvoiceRegisterDto>(ct) ?? throw new ApiException(HttpStatusCode.InternalServerError, "Empty e-Invoice register response");
    }

    public async Task<EWayBillRegisterDto> GetEWayBillRegisterAsync(Guid companyId, DateOnly fromDate, DateOnly toDate, CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/reports/e-way-bill-register?fromDate={fromDate:yyyy-MM-dd}&toDate={toDate:yyyy-MM-dd}";
        var response = await _client.GetAsync(url, ct);
        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Failed to load e-Way Bill register", err);
        }
        return await response.Content.ReadErpJsonAsync<EWayBillRegisterDto>(ct) ?? throw new ApiException(HttpStatusCode.InternalServerError, "Empty e-Way Bill register response");
    }

    public async Task RequestGstrOtpAsync(Guid companyId, CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/gst-filing/gstr/otp";
        // The POST carries no content. A successful reply is not read, so only the status matters.
        // No OTP state is kept between this call and VerifyGstrOtpAsync.
        var response = await _client.PostAsync(url, null, ct);
        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Failed to request GSTR OTP", err);
        }
    }

    public async Task<DateTimeOffset> VerifyGstrOtpAsync(Guid companyId, string otp, CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/gst-filing/gstr/otp/verify";
        // The OTP string is sent exactly as passed, without trimming.
        var requestDto = new { otp };
        var response = await ErpJson.PostAsErpJsonAsync(_client, url, requestDto, ct);
        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Failed to verify GSTR OTP", err);
        }
        // The reply body is read as a single DateTimeOffset value.
        return await response.Content.ReadErpJsonAsync<DateTimeOffset>(ct);
    }

    public async Task<BranoRel.Application.Features.Compliance.Queries.GstrSessionStatusDto> GetGstrSessionStatusAsync(Guid companyId, CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/gst-filing/gstr/session-status";
        var response = await _client.GetAsync(url, ct);
        // Any non-success status gives a status of false instead of throwing, and a null body does
        // the same. Exceptions raised by GetAsync itself, such as network or cancellation errors,
        // still propagate.
        if (!response.IsSuccessStatusCode) return new BranoRel.Application.Features.Compliance.Queries.GstrSessionStatusDto(false);
        return await response.Content.ReadErpJsonAsync<BranoRel.Application.Features.Compliance.Queries.GstrSessionStatusDto>(ct) ?? new BranoRel.Application.Features.Compliance.Queries.GstrSessionStatusDto(false);
    }

    public async Task<EInvoiceDto> GetEInvoiceJsonAsync(Guid companyId, Guid voucherId, CancellationToken ct = default)
    {
        // This is a GET on one voucher, and the reply is read as an EInvoiceDto.
        var url = $"api/v1/companies/{companyId}/vouchers/{voucherId}/e-invoice-json";
        var response = await _client.GetAsync(url, ct);
        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Failed to generate e-Invoice JSON", err);
        }
        return await response.Content.ReadErpJsonAsync<EInvoiceDto>(ct) ?? throw new ApiException(HttpStatusCode.InternalServerError, "Empty e-Invoice JSON response");
    }

    public async Task<EWayBillDto> GenerateEWayBillJsonAsync(Guid companyId, Guid voucherId, EWayBillTransportDetails transport, CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/vouchers/{voucherId}/e-way-bill-json";
        // The transport details object is the entire POST body.
        var response = await ErpJson.PostAsErpJsonAsync(_client, url, transport, ct);
        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Failed to generate e-Way Bill JSON", err);
        }
        return await response.Content.ReadErpJsonAsync<EWayBillDto>(ct) ?? throw new ApiException(HttpStatusCode.InternalServerError, "Empty e-Way Bill JSON response");
    }

    public async Task AcknowledgeEInvoiceAsync(Guid companyId, Guid voucherId, string irn, string? irnAckNo = null, DateOnly? irnAckDate = null, string? irnQrCode = null, CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/vouchers/{voucherId}/e-invoice/acknowledge";
        // irn is sent together with the optional acknowledgement number, date and QR code. Each
        // optional field is passed through as given, including null.
        var requestDto = new { irn, irnAckNo, irnAckDate, irnQrCode };
        var response = await ErpJson.PostAsErpJsonAsync(_client, url, requestDto, ct);
        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Failed to acknowledge e-Invoice", err);
        }
    }

    public async Task CancelEInvoiceAsync(Guid companyId, Guid voucherId, string reason, CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/vouchers/{voucherId}/e-invoice/cancel";
        // reason is the only body field, and nothing is read from a successful reply.
        var requestDto = new { reason };
        var response = await ErpJson.PostAsErpJsonAsync(_client, url, requestDto, ct);
        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Failed to cancel e-Invoice", err);
        }
    }

    public async Task AcknowledgeEWayBillAsync(Guid companyId, Guid voucherId, Guid recordId, string ewbNumber, DateOnly ewbDate, DateOnly? validUpto = null, CancellationToken ct = default)
    {
        // recordId in the path selects one e-Way Bill record of the voucher. Acknowledge and
        // cancel therefore address that record, while the generate calls address only the voucher.
        var url = $"api/v1/companies/{companyId}/vouchers/{voucherId}/e-way-bill/{recordId}/acknowledge";
        var requestDto = new { ewbNumber, ewbDate, validUpto };
        var response = await ErpJson.PostAsErpJsonAsync(_client, url, requestDto, ct);
        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Failed to acknowledge e-Way Bill", err);
        }
    }

    public async Task CancelEWayBillAsync(Guid companyId, Guid voucherId, Guid recordId, string reason, CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/vouchers/{voucherId}/e-way-bill/{recordId}/cancel";
        var requestDto = new { reason };
        var response = await ErpJson.PostAsErpJsonAsync(_client, url, requestDto, ct);
        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Failed to cancel e-Way Bill", err);
        }
    }

    public async Task<BranoRel.Application.Features.Vouchers.Commands.EInvoiceGspResultDto> GenerateEInvoiceViaGspAsync(Guid companyId, Guid voucherId, CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/vouchers/{voucherId}/e-invoice/generate-via-gsp";
        // Sends an empty JSON object as the POST body.
        var response = await ErpJson.PostAsErpJsonAsync(_client, url, new { }, ct);
        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "The e-Invoice could not be generated", err);
        }
        return await response.Content.ReadErpJsonAsync<BranoRel.Application.Features.Vouchers.Commands.EInvoiceGspResultDto>(ct)
               ?? throw new ApiException(HttpStatusCode.InternalServerError, "Empty e-Invoice response");
    }

    public async Task<BranoRel.Application.Features.Vouchers.Commands.GspEWayBillResultDto> GenerateEWayBillViaGspAsync(Guid companyId, Guid voucherId, EWayBillTransportDetails transport, CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/vouchers/{voucherId}/e-way-bill/generate-via-gsp";
        // The body is the same transport object as in GenerateEWayBillJsonAsync, sent to the
        // generate-via-gsp route. The reply is read as a GSP result DTO instead of the bill JSON.
        var response = await ErpJson.PostAsErpJsonAsync(_client, url, transport, ct);
        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "The e-Way Bill could not be generated", err);
        }
        return await response.Content.ReadErpJsonAsync<BranoRel.Application.Features.Vouchers.Commands.GspEWayBillResultDto>(ct)
               ?? throw new ApiException(HttpStatusCode.InternalServerError, "Empty e-Way Bill response");
    }
}
