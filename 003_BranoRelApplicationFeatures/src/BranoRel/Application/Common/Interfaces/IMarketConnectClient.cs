/*
 * Exchanges data with a remote market service: a connection test, pushes of customers, items,
 * price lists, sales invoices, loyalty points and dispatch tracking, and pulls of sales orders and
 * salesmen targets. Each call takes the base URL and API key as arguments rather than holding
 * them, so one client can serve several configurations. Push methods report a bool result.
 */
using BranoRel.Application.Features.MarketSync.Dtos;

namespace BranoRel.Application.Common.Interfaces;

public interface IMarketConnectClient
{
    /// <summary>
    /// The connection test returns a result DTO rather than a bool.
    /// </summary>
    Task<MarketConnectionTestResultDto> TestConnectionAsync(string baseUrl, string apiKey, CancellationToken ct = default);
    Task<bool> PushCustomersAsync(string baseUrl, string apiKey, List<MarketCustomerDto> customers, CancellationToken ct = default);
    Task<bool> PushItemsAsync(string baseUrl, string apiKey, List<MarketStockItemDto> items, CancellationToken ct = default);
    Task<bool> PushPriceListsAsync(string baseUrl, string apiKey, List<MarketPriceListDto> priceLists, CancellationToken ct = default);
    Task<bool> PushSalesInvoicesAsync(string baseUrl, string apiKey, List<MarketSalesInvoiceDto> invoices, CancellationToken ct = default);
    Task<bool> PushLoyaltyPointsAsync(string baseUrl, string apiKey, MarketLoyaltyFeedDto feed, CancellationToken ct = default);
    Task<bool> PushDispatchTrackAsync(string baseUrl, string apiKey, List<MarketDispatchTrackDto> dispatches, CancellationToken ct = default);
    Task<List<MarketSalesOrderIngestDto>> PullSalesOrdersAsync(string baseUrl, string apiKey, DateTime? since = null, CancellationToken ct = default);
    /// <summary>
    /// The result is nullable, so callers must handle a null return.
    /// </summary>
    Task<MarketSalesmenTargetIngestDto?> PullSalesmenTargetsAsync(string baseUrl, string apiKey, CancellationToken ct = default);
}
