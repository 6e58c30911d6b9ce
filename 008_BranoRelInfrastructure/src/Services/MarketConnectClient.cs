/*
 * Wraps the MarketConnect HTTP API: a reachability check, JSON POSTs that push customers, items,
 * price lists, invoices, loyalty points and dispatch tracking, and GETs that pull sales orders and
 * salesmen targets. Each call receives its base URL and API key as arguments, so one client
 * instance can serve different endpoints. The URL is built by trimming trailing slashes and
 * appending a fixed path. Errors raised inside each request are logged as warnings and become a
 * failed result, false, an empty list or null instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.MarketSync.Dtos;

namespace BranoRel.Infrastructure.Services
{
    public class MarketConnectClient : IMarketConnectClient
    {
        private readonly HttpClient _httpClient;
        private readonly ILogger<MarketConnectClient> _logger;
        /// <summary>
        /// Shared by every serialization and deserialization here: property names are written in
        /// camelCase and matched case-insensitively when reading responses.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        public MarketConnectClient(HttpClient httpClient, ILogger<MarketConnectClient> logger)
        {
            _httpClient = httpClient;
            _logger = logger;
            // The injected HttpClient is changed in place. HttpClient only accepts a new Timeout
            // before it sends its first request, so this relies on getting a client that has not
            // been used yet.
            _httpClient.Timeout = TimeSpan.FromSeconds(30);
        }

        public async Task<MarketConnectionTestResultDto> TestConnectionAsync(string baseUrl, string apiKey, CancellationToken ct = default)
        {
            // Started before the try block so that the elapsed time is reported on both paths,
            // including how long a failed connection took to fail.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var pingUrl = baseUrl.TrimEnd('/') + "/api/v1/ping";
                using var request = new HttpRequestMessage(HttpMethod.Get, pingUrl);
                // The same key is sent both as a custom header and as a bearer token. Both are
                // omitted when the key is blank, so the ping goes out unauthenticated.
                if (!string.IsNullOrWhiteSpace(apiKey))
                {
                    request.Headers.Add("X-Market-Api-Key", apiKey);
                    request.Headers.Add("Authorization", $"Bearer {apiKey}");
                }

                var response = await _httpClient.SendAsync(request, ct);
                sw.Stop();

                if (response.IsSuccessStatusCode)
                {
                    return new MarketConnectionTestResultDto(true, "MarketConnect API reached successfully.", (int)response.StatusCode, sw.ElapsedMilliseconds);
                }

                // Any non-2xx response counts as a failure and is reported with its code and
                // reason phrase. For example, a 401 yields "status code 401 (Unauthorized)".
                return new MarketConnectionTestResultDto(false, $"MarketConnect returned status code {(int)response.StatusCode} ({response.ReasonPhrase}).", (int)response.StatusCode, sw.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                sw.Stop();
                _logger.LogWarning(ex, "Failed to connect to MarketConnect API at {BaseUrl}", baseUrl);
                // A status of 0 marks that no HTTP response was received at all, for example on
                // DNS failure, timeout or cancellation, which this catch also absorbs.
                return new MarketConnectionTestResultDto(false, $"Connection failed: {ex.Message}", 0, sw.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// Like the other push methods, this differs only in the endpoint path. The boolean is true
        /// only for a 2xx response.
        /// </summary>
        public async Task<bool> PushCustomersAsync(string baseUrl, string apiKey, List<MarketCustomerDto> customers, CancellationToken ct = default)
        {
            return await SendPushRequestAsync(baseUrl.TrimEnd('/') + "/api/v1/sync/customers", apiKey, customers, ct);
        }

        public async Task<bool> PushItemsAsync(string baseUrl, string apiKey, List<MarketStockItemDto> items, CancellationToken ct = default)
        {
            return await SendPushRequestAsync(baseUrl.TrimEnd('/') + "/api/v1/sync/items", apiKey, items, ct);
        }

        public async Task<bool> PushPriceListsAsync(string baseUrl, string apiKey, List<MarketPriceListDto> priceLists, CancellationToken ct = default)
        {
            return await SendPushRequestAsync(baseUrl.TrimEnd('/') + "/api/v1/sync/pricelists", apiKey, priceLists, ct);
        }

        public async Task<bool> PushSalesInvoicesAsync(string baseUrl, string apiKey, List<MarketSalesInvoiceDto> invoices, CancellationToken ct = default)
        {
            return await SendPushRequestAsync(baseUrl.TrimEnd('/') + "/api/v1/sync/sales-invoices", apiKey, invoices, ct);
        }

        /// <summary>
        /// Unlike the other pushes, the loyalty feed is posted as a single object rather than a
        /// list.
        /// </summary>
        public async Task<bool> PushLoyaltyPointsAsync(string baseUrl, string apiKey, MarketLoyaltyFeedDto feed, CancellationToken ct = default)
        {
            return await SendPushRequestAsync(baseUrl.TrimEnd('/') + "/api/v1/sync/loyalty-points", apiKey, feed, ct);
        }

        public async Task<bool> PushDispatchTrackAsync(string baseUrl, string apiKey, List<MarketDispatchTrackDto> dispatches, CancellationToken ct = default)
        {
            return await SendPushRequestAsync(baseUrl.TrimEnd('/') + "/api/v1/sync/dispatch-tracking", apiKey, dispatches, ct);
        }

        public async Task<List<MarketSalesOrderIngestDto>> PullSalesOrdersAsync(string baseUrl, string apiKey, DateTime? since = null, CancellationToken ct = default)
        {
            try
            {
                // When since is given it is formatted with the round-trip "O" specifier, which
                // keeps fractional seconds and the offset. When since is null the query string is
                // left off entirely.
                var endpointUrl = baseUrl.TrimEnd('/') + $"/api/v1/sync/sales-orders{(since.HasValue ? $"?since={since.Value:O}" : "")}";
                
                using var request = new HttpRequestMessage(HttpMethod.Get, endpointUrl);
                if (!string.IsNullOrWhiteSpace(apiKey))
                {
                    request.Headers.Add("X-Market-Api-Key", apiKey);
                    request.Headers.Add("Authorization", $"Bearer {apiKey}");
                }

                var response = await _httpClient.SendAsync(request, ct);

                if (response.IsSuccessStatusCode)
                {
                    // A JSON null body is turned into an empty list. Callers therefore see the
                    // same empty list for no orders, an error status or an exception.
                    return await response.Content.ReadFromJsonAsync<List<MarketSalesOrderIngestDto>>(_jsonOptions, ct) ?? new List<MarketSalesOrderIngestDto>();
                }

                _logger.LogWarning("PullSalesOrders returned status code {StatusCode}", response.StatusCode);
                return new List<MarketSalesOrderIngestDto>();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error pulling sales orders from MarketConnect API at {BaseUrl}", baseUrl);
                return new List<MarketSalesOrderIngestDto>();
            }
        }

        public async Task<MarketSalesmenTargetIngestDto?> PullSalesmenTargetsAsync(string baseUrl, string apiKey, CancellationToken ct = default)
        {
            try
            {
                var endpointUrl = baseUrl.TrimEnd('/') + "/api/v1/sync/salesmen-targets";

                using var request = new HttpRequestMessage(HttpMethod.Get, endpointUrl);
                if (!string.IsNullOrWhiteSpace(apiKey))
                {
                    request.Headers.Add("X-Market-Api-Key", apiKey);
                    request.Headers.Add("Authorization", $"Bearer {apiKey}");
                }

                var response = await _httpClient.SendAsync(request, ct);

                if (response.IsSuccessStatusCode)
                {
                    // This can still return null if the body is JSON null, which looks the same to
                    // the caller as the failure paths below.
                    return await response.Content.ReadFromJsonAsync<MarketSalesmenTargetIngestDto>(_jsonOptions, ct);
                }

                _logger.LogWarning("PullSalesmenTargets returned status code {StatusCode}", response.StatusCode);
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error pulling salesmen targets from MarketConnect API at {BaseUrl}", baseUrl);
                return null;
            }
        }

        /// <summary>
        /// Shared by all push methods: it POSTs the payload as JSON with the shared options and
        /// logs non-success statuses. The response body is never read, only the status decides the
        /// result.
        /// </summary>
        private async Task<bool> SendPushRequestAsync<T>(string endpointUrl, string apiKey, T payload, CancellationToken ct)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, endpointUrl);
                if (!string.IsNullOrWhiteSpace(apiKey))
                {
                    request.Headers.Add("X-Market-Api-Key", apiKey);
                    request.Headers.Add("Authorization", $"Bearer {apiKey}");
                }
                // JsonContent.Create serializes using the payload's runtime type, so the list or
                // feed is written with the camelCase naming policy.
                request.Content = JsonContent.Create(payload, options: _jsonOptions);

                var response = await _httpClient.SendAsync(request, ct);

                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogWarning("MarketConnect push request to {Url} responded with {StatusCode}", endpointUrl, response.StatusCode);
                }

                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error sending push request to MarketConnect API at {Url}", endpointUrl);
                return false;
            }
        }
    }
}
