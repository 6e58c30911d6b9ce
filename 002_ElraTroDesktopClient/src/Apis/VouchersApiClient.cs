/*
 * Wraps the company-scoped voucher REST routes in typed async methods. Each method builds a route
 * under api/v1/companies/{companyId}/vouchers, sends it through the injected HttpClient, and
 * checks the status through ErpApi helpers or its own ApiException path. It then reads the body
 * with ErpJson and turns a null result into an empty value, null, or an InvalidOperationException.
 * GetLatestAsync can fall back to a one-item sorted list query, and ToListItem reshapes a full
 * VoucherDto into the list-row shape.
 */
using System.Net.Http.Json;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Application.Features.Auth.Dtos;
using BranoRel.Application.Features.Auth.Commands;
using BranoRel.Application.Features.Companies.Dtos;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Application.Features.Vouchers.EditApproval;
using BranoRel.Domain.Entities;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Pagination;

namespace ElraTro.Desktop.Client.Apis;

/// <summary>Typed API for <c>/api/v1/companies/{companyId}/vouchers</c>.</summary>
public class VouchersApiClient : IVouchersApi
{
    /// <summary>
    /// Every call sends a relative route, so the injected HttpClient must already have a
    /// BaseAddress for them to resolve.
    /// </summary>
    private readonly HttpClient _http;
    public VouchersApiClient(HttpClient http) => _http = http;

    /// <summary>
    /// Pages from 1 with a default of 50 rows, and the other filters are sent only when they have
    /// values.
    /// </summary>
    public async Task<PagedList<VoucherListItemDto>> GetVouchersAsync(
        Guid companyId,
        DateOnly? fromDate = null,
        DateOnly? toDate = null,
        Guid? voucherTypeId = null,
        int page = 1,
        int pageSize = 50,
        VoucherStatus? status = null,
        string? searchTerm = null,
        CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/vouchers?pageNumber={page}&pageSize={pageSize}";
        // Dates go out as yyyy-MM-dd, so 5 March 2024 becomes fromDate=2024-03-05. The Guid, int
        // and date parts need no escaping.
        if (fromDate.HasValue) url += $"&fromDate={fromDate.Value:yyyy-MM-dd}";
        if (toDate.HasValue) url += $"&toDate={toDate.Value:yyyy-MM-dd}";
        if (voucherTypeId.HasValue) url += $"&voucherTypeId={voucherTypeId.Value}";
        // The status enum goes out through its default formatting, which is the member name, not
        // its number.
        if (status.HasValue) url += $"&status={status.Value}";
        // Only the free-text term is URI-escaped, and a blank or whitespace-only term is left out
        // of the query.
        if (!string.IsNullOrWhiteSpace(searchTerm)) url += "&searchTerm=" + Uri.EscapeDataString(searchTerm);
        var response = await _http.GetAsync(url, ct);
        await ErpApi.EnsureSuccessAsync(response, null, default);
        var result = await ErpJson.ReadErpJsonAsync<PagedList<VoucherListItemDto>>(response.Content, ct);
        // A null body becomes an empty page with zero total that keeps the requested page and
        // pageSize, so callers never get null.
        return result ?? new PagedList<VoucherListItemDto>([], 0, page, pageSize);
    }

    /// <summary>
    /// Returns the most-recently-created voucher of the given voucher type, or null when
    /// no voucher of that type exists yet.
    /// </summary>
    public async Task<VoucherListItemDto?> GetLatestAsync(Guid companyId, Guid voucherTypeId, CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/vouchers/last?voucherTypeId={voucherTypeId}";
        var response = await _http.GetAsync(url, ct);

        // Backends without the /last endpoint answer 404 or 405; fall back to the paged list.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound ||
            response.StatusCode == System.Net.HttpStatusCode.MethodNotAllowed)
        {
            return await GetLatestFromListAsync(companyId, voucherTypeId, ct);
        }

        await ErpApi.EnsureSuccessAsync(response, null, default);

        // Both 204 and an empty or whitespace body mean no voucher of this type exists. The body
        // is read as a string first because JsonSerializer.Deserialize throws on empty input.
        if (response.StatusCode == System.Net.HttpStatusCode.NoContent) return null;

        var raw = await response.Content.ReadAsStringAsync(ct);
        if (string.IsNullOrWhiteSpace(raw)) return null;

        // The endpoint returns a full VoucherDto; project it to the list-item shape.
        var dto = System.Text.Json.JsonSerializer.Deserialize<VoucherDto>(raw, ErpJson.Options);
        return dto is null ? null : ToListItem(dto);
    }

    /// <summary>
    /// Fallback for backends without GET /vouchers/last: requests the first voucher of the
    /// given type from the paged list in descending order.
    /// </summary>
    private async Task<VoucherListItemDto?> GetLatestFromListAsync(Guid companyId, Guid voucherTypeId, CancellationToken ct)
    {
        // Asks for pageSize=1 with sortDescending=true, so the one returned row is the first in
        // the server's descending order for that voucher type.
        var url = $"api/v1/companies/{companyId}/vouchers?pageNumber=1&pageSize=1&sortDescending=true&voucherTypeId={voucherTypeId}";
        var response = await _http.GetAsync(url, ct);
        await ErpApi.EnsureSuccessAsync(response, null, default);
        var page = await ErpJson.ReadErpJsonAsync<PagedList<VoucherListItemDto>>(response.Content, ct);
        // Returns null when the page is null, its Items are null, or it has no rows.
        return page?.Items?.FirstOrDefault();
    }

    /// <summary>
    /// Null Lines or ItemLines count as empty, so a voucher with neither yields an amount of 0.
    /// </summary>
    internal static VoucherListItemDto ToListItem(VoucherDto v)
    {
        var lines = v.Lines ?? Array.Empty<VoucherLineDto>();
        var itemLines = v.ItemLines ?? Array.Empty<VoucherItemLineDto>();
        // The amount is picked in order. If there are debit ledger lines, their sum is used:
        // debits of 100 and 50 give 150. If not, the sum of inward item lines is used: inward 30
        // and outward 20 give 30. If there are no inward lines either, all item lines are summed:
        // outward 20 and 10 give 30.
        decimal amount = lines.Any(l => l.Side == BalanceType.Debit)
            ? lines.Where(l => l.Side == BalanceType.Debit).Sum(l => l.Amount)
            : itemLines.Any(i => i.IsInward) ? itemLines.Where(i => i.IsInward).Sum(i => i.Amount)
            : itemLines.Sum(i => i.Amount);
        var partyId = v.PartyLedgerId;
        // The party name comes from the first ledger line whose LedgerId matches PartyLedgerId. It
        // is null when the voucher has no party ledger or no line carries it.
        var partyName = partyId.HasValue ? lines.FirstOrDefault(l => l.LedgerId == partyId)?.LedgerName : null;
        // Takes the ledger name of the largest debit line and of the largest credit line. Ties
        // keep the earlier line, and either name is null when that side has no lines.
        var creditName = lines.Where(l => l.Side == BalanceType.Debit).OrderByDescending(l => l.Amount).FirstOrDefault()?.LedgerName;
        var debitName = lines.Where(l => l.Side == BalanceType.Credit).OrderByDescending(l => l.Amount).FirstOrDefault()?.LedgerName;
        // InvoiceValue gets the voucher category, each line as a (side, amount, ledger name)
        // tuple, and the computed amount, and its result becomes the row total.
        var total = BranoRel.Application.Features.Vouchers.Queries.VoucherParticulars.InvoiceValue(
            v.VoucherCategory,
            lines.Select(l => (l.Side, l.Amount, l.LedgerName)),
            amount);
        // The row's party text comes from VoucherParticulars.PartyName. It chooses by category
        // among the matched party name, the two largest-line names and the buyer name.
        return new VoucherListItemDto(v.Id, v.VoucherNumber, v.VoucherDate, v.VoucherTypeName, v.VoucherCategory, v.Narration, total, v.Status,
            BranoRel.Application.Features.Vouchers.Queries.VoucherParticulars.PartyName(v.VoucherCategory, partyName, creditName, debitName, v.BuyerName));
    }

    public async Task<VoucherDto> GetByIdAsync(Guid companyId, Guid voucherId, CancellationToken ct = default)
    {
        var response = await _http.GetAsync($"api/v1/companies/{companyId}/vouchers/{voucherId}", ct);
        await ErpApi.EnsureSuccessAsync(response, null, default);
        var v = await ErpJson.ReadErpJsonAsync<VoucherDto>(response.Content, ct);
        // Unlike the list and latest lookups, a null body here throws instead of returning an
        // empty value.
        return v ?? throw new InvalidOperationException("Voucher not found");
    }

    public async Task<VoucherDto> CreateAsync(Guid companyId, CreateVoucherCommand command, CancellationToken ct = default)
    {
        var response = await ErpJson.PostAsErpJsonAsync(_http, $"api/v1/companies/{companyId}/vouchers", command, ct);
        // A failed create throws ApiException carrying the status code and the raw response body,
        // so the server's error text reaches the caller unchanged.
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Create voucher failed", body);
        }
        var v = await ErpJson.ReadErpJsonAsync<VoucherDto>(response.Content, ct);
        return v ?? throw new InvalidOperationException("Failed to deserialize created voucher");
    }

    public async Task<VoucherDto> UpdateAsync(Guid companyId, Guid voucherId, UpdateVoucherCommand command, CancellationToken ct = default)
    {
        // ErpApi.PutAsync sends the command and reads the result; a null result is turned into an
        // exception.
        var v = await ErpApi.PutAsync<VoucherDto>(_http, $"api/v1/companies/{companyId}/vouchers/{voucherId}", command, ct);
        return v ?? throw new InvalidOperationException("Failed to deserialize updated voucher");
    }

    public Task DeleteAsync(Guid companyId, Guid voucherId, CancellationToken ct = default)
        => ErpApi.DeleteAsync(_http, $"api/v1/companies/{companyId}/vouchers/{voucherId}", ct);

    /// <summary>
    /// The optional reason is sent in a JSON object with a single reason property.
    /// </summary>
    public Task CancelAsync(Guid companyId, Guid voucherId, string? reason = null, CancellationToken ct = default)
        => ErpApi.PostAsync(_http, $"api/v1/companies/{companyId}/vouchers/{voucherId}/cancel", new { reason }, ct);

    public Task<InvoiceEditApprovalStatusDto> GetEditApprovalAsync(Guid companyId, Guid voucherId, CancellationToken ct = default)
        => ErpApi.GetAsync<InvoiceEditApprovalStatusDto>(
            _http, $"api/v1/companies/{companyId}/vouchers/{voucherId}/edit-approval", ct);

    /// <summary>
    /// Manager approval sends the login and password in the request body and returns the updated
    /// approval status.
    /// </summary>
    public Task<InvoiceEditApprovalStatusDto> ApproveEditByManagerAsync(
        Guid companyId,
        Guid voucherId,
        string managerLogin,
        string password,
        CancellationToken ct = default)
        => ErpApi.PostAsync<InvoiceEditApprovalStatusDto>(
            _http,
            $"api/v1/companies/{companyId}/vouchers/{voucherId}/edit-approval/manager",
            new { ManagerLogin = managerLogin, Password = password },
            ct);

    /// <summary>
    /// The OTP route has two steps: this call sends a code for the chosen manager user, and
    /// VerifyEditOtpAsync submits the code the user enters.
    /// </summary>
    public Task<InvoiceEditOtpSentDto> SendEditOtpAsync(
        Guid companyId,
        Guid voucherId,
        Guid managerUserId,
        CancellationToken ct = default)
        => ErpApi.PostAsync<InvoiceEditOtpSentDto>(
            _http,
            $"api/v1/companies/{companyId}/vouchers/{voucherId}/edit-approval/otp",
            new { ManagerUserId = managerUserId },
            ct);

    public Task<InvoiceEditApprovalStatusDto> VerifyEditOtpAsync(
        Guid companyId,
        Guid voucherId,
        string otp,
        CancellationToken ct = default)
        => ErpApi.PostAsync<InvoiceEditApprovalStatusDto>(
            _http,
            $"api/v1/companies/{companyId}/vouchers/{voucherId}/edit-approval/otp/verify",
            new { Otp = otp },
            ct);

    public Task<InvoiceEditPolicyDto> GetInvoiceEditPolicyAsync(Guid companyId, CancellationToken ct = default)
        => ErpApi.GetAsync<InvoiceEditPolicyDto>(
            _http, $"api/v1/companies/{companyId}/vouchers/invoice-edit-policy", ct);

    /// <summary>
    /// The approval mode is sent wrapped in an object with a Mode property, and the server's saved
    /// policy is returned.
    /// </summary>
    public Task<InvoiceEditPolicyDto> SetInvoiceEditPolicyAsync(
        Guid companyId,
        InvoiceEditApprovalMode mode,
        CancellationToken ct = default)
        => ErpApi.PutAsync<InvoiceEditPolicyDto>(
            _http,
            $"api/v1/companies/{companyId}/vouchers/invoice-edit-policy",
            new { Mode = mode },
            ct);

    public async Task ApproveAsync(Guid companyId, Guid voucherId, CancellationToken ct = default)
    {
        // Approval posts with no request body, since the route alone names the voucher.
        var response = await _http.PostAsync($"api/v1/companies/{companyId}/vouchers/{voucherId}/approve", null, ct);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Approve voucher failed", body);
        }
    }

    public async Task RejectAsync(Guid companyId, Guid voucherId, string? reason = null, CancellationToken ct = default)
    {
        var response = await ErpJson.PostAsErpJsonAsync(_http, $"api/v1/companies/{companyId}/vouchers/{voucherId}/reject", new { reason }, ct);
        // Reject uses the shared EnsureSuccessAsync check, whereas Approve builds its own
        // ApiException from the body.
        await ErpApi.EnsureSuccessAsync(response, null, default);
    }

    public async Task<IReadOnlyList<PendingSalesOrderDto>> GetPendingSalesOrdersAsync(Guid companyId, CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/vouchers/pending-sales-orders";
        var response = await _http.GetAsync(url, ct);
        await ErpApi.EnsureSuccessAsync(response, null, default);
        var list = await ErpJson.ReadErpJsonAsync<IReadOnlyList<PendingSalesOrderDto>>(response.Content, ct);
        // A null body becomes an empty array, so callers can enumerate without a null check.
        return list ?? Array.Empty<PendingSalesOrderDto>();
    }

    /// <summary>
    /// When no target voucher type is given, targetVoucherTypeId is still sent in the body, holding
    /// null.
    /// </summary>
    public async Task<ProcessSalesOrderResultDto> ProcessSalesOrderAsync(Guid companyId, Guid voucherId, Guid? targetVoucherTypeId = null, CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/vouchers/{voucherId}/process-sales-order";
        var response = await ErpJson.PostAsErpJsonAsync(_http, url, new { targetVoucherTypeId }, ct);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Process sales order failed", body);
        }
        var result = await ErpJson.ReadErpJsonAsync<ProcessSalesOrderResultDto>(response.Content, ct);
        return result ?? throw new InvalidOperationException("Failed to process sales order");
    }

    /// <summary>
    /// Only the delivery part of the voucher is sent, and the response body is read only when the
    /// call fails.
    /// </summary>
    public async Task UpdateDeliveryAsync(Guid companyId, Guid voucherId, UpdateVoucherDeliveryCommand command, CancellationToken ct = default)
    {
        var response = await ErpJson.PutAsErpJsonAsync(_http, $"api/v1/companies/{companyId}/vouchers/{voucherId}/delivery", command, ct);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Update delivery failed", body);
        }
    }

    /// <summary>
    /// Unlike ProcessSalesOrderAsync, the target voucher type is required here, and the converted
    /// voucher comes back as a full VoucherDto.
    /// </summary>
    public async Task<VoucherDto> RegularizeMemorandumVoucherAsync(Guid companyId, Guid voucherId, Guid targetVoucherTypeId, CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/vouchers/{voucherId}/regularize";
        var response = await ErpJson.PostAsErpJsonAsync(_http, url, new { targetVoucherTypeId }, ct);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Regularize memorandum failed", body);
        }
        // A success response with a null body throws, so callers always receive a voucher or an
        // exception.
        var result = await ErpJson.ReadErpJsonAsync<VoucherDto>(response.Content, ct);
        return result ?? throw new InvalidOperationException("Failed to regularize memorandum voucher");
    }
}
