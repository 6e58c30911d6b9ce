/*
 * Lists a company's price lists and fetches a price-list matrix; priceListId is optional.
 */
using BranoRel.Application.Features.PriceLists.Dtos;

namespace ElraTro.Desktop.Client.Apis;

public interface IPriceListsApi
{
    Task<List<PriceListDto>> GetPriceListsAsync(Guid companyId, CancellationToken ct = default);
    Task<PriceListMatrixResponse> GetMatrixAsync(Guid companyId, Guid? priceListId = null, CancellationToken ct = default);
}
