/*
 * Calls the company-scoped ledger endpoints under api/v1/companies/{companyId}/ledgers through an
 * injected HttpClient and returns the deserialized bodies. Every method builds a relative URL,
 * sends one request (GetAllAsync may send several), throws the ApiException built from the
 * response on any non-success status, and otherwise reads the body with ErpJson. GetAllAsync is
 * the only method with logic of its own: it serves page sizes above the server limit by stitching
 * server pages together. Because the URLs are relative, the injected client needs a base address.
 */
using BranoRel.Application.Features.Ledgers.Commands;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Shared.Pagination;

namespace ElraTro.Desktop.Client.Apis;

internal class LedgersApiClient : ILedgersApi
{
    /// <summary>
    /// Supplied by the caller and shared by every call.
    /// </summary>
    private readonly HttpClient _client;

    public LedgersApiClient(HttpClient client)
    {
        _client = client;
    }

    // The server returns at most 200 rows per page. Larger requested pages are
    // assembled client-side from consecutive server pages; when the caller's
    // page starts inside a server page, the leading rows are dropped.
    private const int ServerMaxPageSize = 200;

    /// <summary>
    /// Callers may request any page size. Requests of up to 200 rows become a single server call;
    /// larger ones are rebuilt from server pages of 200 rows.
    /// </summary>
    public async Task<PagedList<LedgerDto>> GetAllAsync(Guid companyId, int page = 1, int pageSize = 100, string? search = null, CancellationToken ct = default)
    {
        if (pageSize <= ServerMaxPageSize)
        {
            return await GetPageAsync(companyId, page, pageSize, search, ct);
        }

        // The zero-based index of the caller's first row. Pages below 1 count as page 1, and the
        // long arithmetic keeps a large page times pageSize from overflowing int. Example: page 2
        // with pageSize 300 gives firstRow 300.
        long firstRow = (long)(Math.Max(1, page) - 1) * pageSize;
        // Continuing the example: firstRow 300 lands on server page 2, which holds rows 200 to
        // 399, and the first 100 rows of that page (200 to 299) belong to the previous caller
        // page.
        int serverPage = (int)(firstRow / ServerMaxPageSize) + 1;
        int rowsToDrop = (int)(firstRow % ServerMaxPageSize);

        var all = new List<LedgerDto>();
        int total = 0;

        // Continuing the example: server page 2 adds 200 - 100 = 100 rows and server page 3 adds
        // 200, so the list reaches 300 and the loop ends.
        while (all.Count < pageSize)
        {
            var current = await GetPageAsync(companyId, serverPage, ServerMaxPageSize, search, ct);
            // Refreshed on every loop pass, so the returned total comes from the last server page
            // fetched.
            total = current.TotalCount;

            all.AddRange(rowsToDrop > 0 ? current.Items.Skip(rowsToDrop) : current.Items);
            // Only the first fetched server page can start before the caller's first row; later
            // pages are taken whole.
            rowsToDrop = 0;

            // An empty page or the server's last page ends the loop early, so the result can hold
            // fewer than pageSize rows.
            if (current.Items.Count == 0 || !current.HasNextPage)
            {
                break;
            }

            serverPage++;
        }

        // Trims the rows that the last 200-row server page added past the requested size.
        var result = all.Take(pageSize).ToList();
        // Raising the total to at least the number of rows returned stops the paged list from
        // reporting fewer rows than it holds.
        return PagedList<LedgerDto>.Create(result, Math.Max(1, page), pageSize, Math.Max(total, result.Count));
    }

    private async Task<PagedList<LedgerDto>> GetPageAsync(Guid companyId, int page, int pageSize, string? search, CancellationToken ct)
    {
        // The server names its paging parameters pageNumber and pageSize; this client sends its
        // own page value as pageNumber.
        var url = $"api/v1/companies/{companyId}/ledgers?pageNumber={page}&pageSize={pageSize}";
        // Blank or whitespace-only search text adds no filter; any other text is escaped so
        // characters such as & or spaces cannot break the query string.
        if (!string.IsNullOrWhiteSpace(search))
        {
            url += $"&searchTerm={Uri.EscapeDataString(search)}";
        }

        var resp = await _client.GetAsync(url, ct);
        if (!resp.IsSuccessStatusCode)
        {
            throw await ApiException.FromAsync(resp, "Failed to get ledgers");
        }

        return await ErpJson.ReadErpJsonAsync<PagedList<LedgerDto>>(resp.Content, ct);
    }

    public async Task<LedgerDto> CreateAsync(Guid companyId, CreateLedgerCommand command, CancellationToken ct = default)
    {
        var resp = await ErpJson.PostAsErpJsonAsync(_client, $"api/v1/companies/{companyId}/ledgers", command, ct);
        if (!resp.IsSuccessStatusCode)
        {
            throw await ApiException.FromAsync(resp, "Failed to create ledger");
        }

        return await ErpJson.ReadErpJsonAsync<LedgerDto>(resp.Content, ct);
    }

    public async Task<LedgerDto> UpdateAsync(Guid companyId, Guid id, UpdateLedgerCommand command, CancellationToken ct = default)
    {
        var resp = await ErpJson.PutAsErpJsonAsync(_client, $"api/v1/companies/{companyId}/ledgers/{id}", command, ct);
        if (!resp.IsSuccessStatusCode)
        {
            throw await ApiException.FromAsync(resp, "Failed to update ledger");
        }

        return await ErpJson.ReadErpJsonAsync<LedgerDto>(resp.Content, ct);
    }

    public async Task<int> DeleteManyAsync(Guid companyId, IReadOnlyList<Guid> ids, CancellationToken ct = default)
    {
        // The ids travel in a JSON body as { Ids: [...] }, not in the URL.
        var resp = await ErpJson.PostAsErpJsonAsync(_client, $"api/v1/companies/{companyId}/ledgers/delete-many", new { Ids = ids }, ct);
        if (!resp.IsSuccessStatusCode)
        {
            throw await ApiException.FromAsync(resp, "Failed to delete the ledgers");
        }

        var result = await ErpJson.ReadErpJsonAsync<DeleteManyResult>(resp.Content, ct);
        // An empty body reads as zero deleted rows.
        return result?.Deleted ?? 0;
    }

    public async Task DeleteAsync(Guid companyId, Guid id, CancellationToken ct = default)
    {
        var resp = await _client.DeleteAsync($"api/v1/companies/{companyId}/ledgers/{id}", ct);
        if (!resp.IsSuccessStatusCode)
        {
            throw await ApiException.FromAsync(resp, "Failed to delete ledger");
        }
    }

    public async Task<List<LedgerPendingBillDto>> GetPendingBillsAsync(Guid companyId, Guid ledgerId, DateOnly? asOfDate = null, CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/ledgers/{ledgerId}/pending-bills";
        // Without a date, the server applies its own default.
        if (asOfDate.HasValue)
            url += $"?asOfDate={asOfDate:yyyy-MM-dd}";

        var resp = await _client.GetAsync(url, ct);
        if (!resp.IsSuccessStatusCode)
        {
            throw await ApiException.FromAsync(resp, "Failed to get pending bills");
        }

        // A null body becomes an empty list, so callers never have to check for null.
        return await ErpJson.ReadErpJsonAsync<List<LedgerPendingBillDto>>(resp.Content, ct) ?? [];
    }

    public async Task<LedgerDto> EnsureTdsPayableAsync(Guid companyId, CancellationToken ct = default)
    {
        // The ensure endpoints take no request body: a POST with only the company id returns the
        // resulting ledger.
        var resp = await _client.PostAsync($"api/v1/companies/{companyId}/ledgers/ensure-tds-payable", null, ct);
        if (!resp.IsSuccessStatusCode)
        {
            throw await ApiException.FromAsync(resp, "Failed to ensure TDS payable ledger");
        }

        return await ErpJson.ReadErpJsonAsync<LedgerDto>(resp.Content, ct);
    }

    public async Task<LedgerDto> EnsureTcsPayableAsync(Guid companyId, CancellationToken ct = default)
    {
        var resp = await _client.PostAsync($"api/v1/companies/{companyId}/ledgers/ensure-tcs-payable", null, ct);
        if (!resp.IsSuccessStatusCode)
        {
            throw await ApiException.FromAsync(resp, "Failed to ensure TCS payable ledger");
        }

        return await ErpJson.ReadErpJsonAsync<LedgerDto>(resp.Content, ct);
    }

    public async Task<LedgerDto> EnsureRoundOffAsync(Guid companyId, CancellationToken ct = default)
    {
        var resp = await _client.PostAsync($"api/v1/companies/{companyId}/ledgers/ensure-round-off", null, ct);
        if (!resp.IsSuccessStatusCode)
        {
            throw await ApiException.FromAsync(resp, "Failed to ensure round off ledger");
        }

        return await ErpJson.ReadErpJsonAsync<LedgerDto>(resp.Content, ct);
    }

    public async Task<LedgerDto> EnsurePurchaseAccountAsync(Guid companyId, CancellationToken ct = default)
    {
        var resp = await _client.PostAsync($"api/v1/companies/{companyId}/ledgers/ensure-purchase-account", null, ct);
        if (!resp.IsSuccessStatusCode)
        {
            throw await ApiException.FromAsync(resp, "Failed to ensure purchase account ledger");
        }

        return await ErpJson.ReadErpJsonAsync<LedgerDto>(resp.Content, ct);
    }

    public async Task<LedgerDto> EnsureSalesAccountAsync(Guid companyId, CancellationToken ct = default)
    {
        var resp = await _client.PostAsync($"api/v1/companies/{companyId}/ledgers/ensure-sales-account", null, ct);
        if (!resp.IsSuccessStatusCode)
        {
            throw await ApiException.FromAsync(resp, "Failed to ensure sales account ledger");
        }

        return await ErpJson.ReadErpJsonAsync<LedgerDto>(resp.Content, ct);
    }

    public async Task<EnsureGstLedgersResult> EnsureGstLedgersAsync(Guid companyId, CancellationToken ct = default)
    {
        var resp = await _client.PostAsync($"api/v1/companies/{companyId}/ledgers/ensure-gst-ledgers", null, ct);
        if (!resp.IsSuccessStatusCode)
        {
            throw await ApiException.FromAsync(resp, "Failed to create the default GST ledgers");
        }

        return await ErpJson.ReadErpJsonAsync<EnsureGstLedgersResult>(resp.Content, ct);
    }

    /// <summary>
    /// The response shape of delete-many: only the count of deleted ledgers is read.
    /// </summary>
    private sealed record DeleteManyResult(int Deleted);
}
