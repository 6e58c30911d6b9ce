/*
 * Calls the company-scoped pos-shifts endpoints of the server through an injected HttpClient. The
 * endpoints cover reading the active shift, listing shifts, starting and closing a shift, and the
 * day-close summary, execute and history calls. Each method builds a relative URL under
 * api/v1/companies/{companyId}/pos-shifts and sends a GET, or a POST with a JSON body. On any
 * non-success status it reads the body as text and throws ApiException with the status code, a
 * fixed message and that text. Successful bodies are read with ErpJson.ReadErpJsonAsync.
 */
using BranoRel.Application.Features.Pos.Dtos;
using BranoRel.Domain.Entities.Pos;
using System.Globalization;
using System.Net.Http.Json;

namespace ElraTro.Desktop.Client.Apis;

internal class PosShiftsApiClient : IPosShiftsApi
{
    /// <summary>
    /// Supplied by the caller and used by every method. This class neither creates nor disposes it,
    /// and the relative URLs rely on whatever base address it carries.
    /// </summary>
    private readonly HttpClient _client;

    public PosShiftsApiClient(HttpClient client)
    {
        _client = client;
    }

    public async Task<CashierShiftDto?> GetActiveShiftAsync(Guid companyId, string? counterNumber = null, string? cashierName = null, CancellationToken ct = default)
    {
        // Each filter is added only when it is not null or whitespace, and its value is escaped
        // with Uri.EscapeDataString. For example, counterNumber "C 1" alone yields
        // ".../active?counterNumber=C%201", and adding a cashier name appends "&cashierName=..."
        // through string.Join. With no filters, no "?" is added.
        var url = $"api/v1/companies/{companyId}/pos-shifts/active";
        var queryParams = new List<string>();
        if (!string.IsNullOrWhiteSpace(counterNumber)) queryParams.Add($"counterNumber={Uri.EscapeDataString(counterNumber)}");
        if (!string.IsNullOrWhiteSpace(cashierName)) queryParams.Add($"cashierName={Uri.EscapeDataString(cashierName)}");

        if (queryParams.Count > 0)
            url += "?" + string.Join("&", queryParams);

        var response = await _client.GetAsync(url, ct);
        // A 204 counts as success, so it passes this check and is handled by the NoContent test
        // below instead of raising an error.
        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Failed to get active cashier shift", err);
        }

        // No open shift: the server answers 204 with no body.
        if (response.StatusCode == System.Net.HttpStatusCode.NoContent) return null;
        return await ErpJson.ReadErpJsonAsync<CashierShiftDto>(response.Content, ct);
    }

    public async Task<IReadOnlyList<CashierShiftDto>> GetShiftsAsync(Guid companyId, DateOnly? date = null, string? counterNumber = null, ShiftStatus? status = null, CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/pos-shifts";
        var queryParams = new List<string>();
        // The date is formatted as yyyy-MM-dd with the invariant culture, so the digits and
        // separators do not depend on the desktop's regional settings. Interpolating the status
        // enum sends its member name rather than its numeric value.
        if (date.HasValue) queryParams.Add($"date={date.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}");
        if (!string.IsNullOrWhiteSpace(counterNumber)) queryParams.Add($"counterNumber={Uri.EscapeDataString(counterNumber)}");
        if (status.HasValue) queryParams.Add($"status={status.Value}");

        if (queryParams.Count > 0)
            url += "?" + string.Join("&", queryParams);

        var response = await _client.GetAsync(url, ct);
        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Failed to get cashier shifts", err);
        }

        var list = await ErpJson.ReadErpJsonAsync<IReadOnlyList<CashierShiftDto>>(response.Content, ct);
        // A null result from the reader becomes an empty array, so callers can enumerate without a
        // null check.
        return list ?? Array.Empty<CashierShiftDto>();
    }

    public async Task<CashierShiftDto> GetShiftByIdAsync(Guid companyId, Guid shiftId, CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/pos-shifts/{shiftId}";
        var response = await _client.GetAsync(url, ct);
        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Failed to get shift by id", err);
        }

        return await ErpJson.ReadErpJsonAsync<CashierShiftDto>(response.Content, ct);
    }

    public async Task<CashierShiftDto> StartShiftAsync(Guid companyId, StartShiftRequest request, CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/pos-shifts/start";
        // PostAsJsonAsync serializes the request with System.Net.Http.Json defaults. The response
        // is read back through ErpJson.
        var response = await _client.PostAsJsonAsync(url, request, ct);
        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Failed to start cashier shift", err);
        }

        return await ErpJson.ReadErpJsonAsync<CashierShiftDto>(response.Content, ct);
    }

    public async Task<CashierShiftDto> CloseShiftAsync(Guid companyId, Guid shiftId, CloseShiftRequest request, CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/pos-shifts/{shiftId}/close";
        var response = await _client.PostAsJsonAsync(url, request, ct);
        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Failed to close cashier shift", err);
        }

        return await ErpJson.ReadErpJsonAsync<CashierShiftDto>(response.Content, ct);
    }

    /// <summary>
    /// The date is required here, so the query string is always present, unlike the optional
    /// filters on the list calls.
    /// </summary>
    public async Task<DayCloseSummaryDto> GetDayCloseSummaryAsync(Guid companyId, DateOnly date, CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/pos-shifts/day-close/summary?date={date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}";
        var response = await _client.GetAsync(url, ct);
        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Failed to get day close summary", err);
        }

        return await ErpJson.ReadErpJsonAsync<DayCloseSummaryDto>(response.Content, ct);
    }

    public async Task<CashDayCloseDto> ExecuteDayCloseAsync(Guid companyId, ExecuteDayCloseRequest request, CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/pos-shifts/day-close/execute";
        var response = await _client.PostAsJsonAsync(url, request, ct);
        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Failed to execute day close", err);
        }

        return await ErpJson.ReadErpJsonAsync<CashDayCloseDto>(response.Content, ct);
    }

    public async Task<IReadOnlyList<CashDayCloseDto>> GetDayCloseHistoryAsync(Guid companyId, DateOnly? fromDate = null, DateOnly? toDate = null, CancellationToken ct = default)
    {
        // Each bound is optional and added on its own. With neither bound given, the URL has no
        // query string.
        var url = $"api/v1/companies/{companyId}/pos-shifts/day-close/history";
        var queryParams = new List<string>();
        if (fromDate.HasValue) queryParams.Add($"fromDate={fromDate.Value:yyyy-MM-dd}");
        if (toDate.HasValue) queryParams.Add($"toDate={toDate.Value:yyyy-MM-dd}");

        if (queryParams.Count > 0)
            url += "?" + string.Join("&", queryParams);

        var response = await _client.GetAsync(url, ct);
        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Failed to get day close history", err);
        }

        var list = await ErpJson.ReadErpJsonAsync<IReadOnlyList<CashDayCloseDto>>(response.Content, ct);
        // As with the shift list, a null result is turned into an empty array.
        return list ?? Array.Empty<CashDayCloseDto>();
    }

    public async Task<CashDayCloseDto> GetDayCloseByIdAsync(Guid companyId, Guid dayCloseId, CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/pos-shifts/day-close/{dayCloseId}";
        var response = await _client.GetAsync(url, ct);
        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadAsStringAsync(ct);
            throw new ApiException(response.StatusCode, "Failed to get day close by id", err);
        }

        return await ErpJson.ReadErpJsonAsync<CashDayCloseDto>(response.Content, ct);
    }
}
