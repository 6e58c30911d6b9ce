/*
 * Wraps the company-scoped price-list endpoints: it sends GETs through the injected HttpClient and
 * reads the body with ErpJson.ReadErpJsonAsync. A failed status is turned into an exception by
 * ApiException.FromAsync.
 */
using BranoRel.Application.Features.PriceLists.Dtos;

namespace ElraTro.Desktop.Client.Apis;

internal class PriceListsApiClient : IPriceListsApi
{
    private readonly HttpClient _client;

    public PriceListsApiClient(HttpClient client)
    {
        _client = client;
    }

    public async Task<List<PriceListDto>> GetPriceListsAsync(
        Guid companyId,
        CancellationToken ct = default)
    {
        var response = await _client.GetAsync($"api/v1/companies/{companyId}/pricelists", ct);
        if (!response.IsSuccessStatusCode)
        {
            throw await ApiException.FromAsync(response, "Failed to get price lists");
        }

        // A JSON null body becomes an empty list.
        return await ErpJson.ReadErpJsonAsync<List<PriceListDto>>(response.Content, ct)
               ?? new List<PriceListDto>();
    }

    public async Task<PriceListMatrixResponse> GetMatrixAsync(
        Guid companyId,
        Guid? priceListId = null,
        CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/pricelists/matrix";
        if (priceListId != null)
        {
            // priceListId is the only query parameter, so it opens the query string with '?'.
            // Without it the request asks for the matrix with no list filter.
            url += $"?priceListId={priceListId.Value}";
        }

        var response = await _client.GetAsync(url, ct);
        if (!response.IsSuccessStatusCode)
        {
            throw await ApiException.FromAsync(response, "Failed to get price list matrix");
        }

        // The ! only silences the nullable warning and performs no runtime check.
        return (await ErpJson.ReadErpJsonAsync<PriceListMatrixResponse>(response.Content, ct))!;
    }
}
