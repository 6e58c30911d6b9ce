/*
 * Wraps the per-company route-collection endpoints as HttpClient extension methods that build
 * relative URLs and hand the request to ErpApi.GetAsync or ErpApi.PostAsync. The sheet and list
 * reads add each optional filter to the query string only when it has a value. For example, a
 * sheet request with only routeId set becomes "/sheet?date=yyyy-MM-dd&routeId=<id>". Calls that
 * return lists turn a null result into an empty list, while calls that return one object pass null
 * through to the caller. Hand-over, cancel and notify post the small body records at the end of
 * the class to a sub-path under the collection's id.
 */
using System.Net.Http.Json;
using BranoRel.Application.Features.RouteCollections;

namespace ElraTro.Desktop.Client.Apis;

/// <summary>
/// Route-collection sheet calls (/api/v1/companies/{c}/route-collections).
/// </summary>
public static class RouteCollectionApis
{
    /// <summary>
    /// The path has no leading slash, so it resolves against the HttpClient's BaseAddress; a base
    /// address ending in "/" keeps its own path segment instead of having it replaced.
    /// </summary>
    private static string Base(Guid companyId) => $"api/v1/companies/{companyId}/route-collections";

    /// <summary>The collection sheet for a date, optionally narrowed to a ledger, a route or a
    /// load sheet. <paramref name="includeSettled"/> also returns settled rows.</summary>
    public static Task<RouteCollectionSheetDto?> RouteCollectionSheetAsync(this HttpClient http, Guid companyId, Guid? routeId, Guid? loadSheetId, DateOnly date, bool includeSettled = false, CancellationToken ct = default, Guid? ledgerId = null) =>
        ErpApi.GetAsync<RouteCollectionSheetDto>(http, Base(companyId) + "/sheet" +
            $"?date={date:yyyy-MM-dd}" +
            $"{(ledgerId is { } l ? $"&ledgerId={l}" : string.Empty)}" +
            $"{(routeId is { } r ? $"&routeId={r}" : string.Empty)}" +
            $"{(loadSheetId is { } ld ? $"&loadSheetId={ld}" : string.Empty)}" +
            $"{(includeSettled ? "&includeSettled=true" : string.Empty)}", ct);

    /// <summary>Cash/bank ledgers the sheet can be bound to.</summary>
    public static async Task<IReadOnlyList<CashLedgerOptionDto>> RouteCollectionCashLedgersAsync(this HttpClient http, Guid companyId, CancellationToken ct = default) =>
        await ErpApi.GetAsync<List<CashLedgerOptionDto>>(http, Base(companyId) + "/cash-ledgers", ct) ?? new List<CashLedgerOptionDto>();

    /// <summary>Sheets in a date range, optionally filtered by route and status.</summary>
    public static async Task<IReadOnlyList<RouteCollectionSummaryDto>> RouteCollectionsAsync(this HttpClient http, Guid companyId, DateOnly from, DateOnly to, Guid? routeId = null, string? status = null, CancellationToken ct = default) =>
        await ErpApi.GetAsync<List<RouteCollectionSummaryDto>>(http, Base(companyId) +
            $"?from={from:yyyy-MM-dd}&to={to:yyyy-MM-dd}{(routeId is { } r ? $"&routeId={r}" : string.Empty)}{(string.IsNullOrWhiteSpace(status) ? string.Empty : $"&status={Uri.EscapeDataString(status)}")}", ct) ?? new List<RouteCollectionSummaryDto>();

    /// <summary>
    /// A single collection is read by id under the company path. The result can be null, so callers
    /// must check it, unlike the list-returning calls.
    /// </summary>
    public static Task<RouteCollectionDto?> RouteCollectionAsync(this HttpClient http, Guid companyId, Guid id, CancellationToken ct = default) =>
        ErpApi.GetAsync<RouteCollectionDto>(http, $"{Base(companyId)}/{id}", ct);

    /// <summary>
    /// The create request is posted unchanged to the collection root. The DTO read back from the
    /// response, or null, is returned.
    /// </summary>
    public static Task<RouteCollectionDto?> CreateRouteCollectionAsync(this HttpClient http, Guid companyId, CreateRouteCollectionRequest request, CancellationToken ct = default) =>
        ErpApi.PostAsync<RouteCollectionDto>(http, Base(companyId), request, ct);

    /// <summary>
    /// The receiver, amount and note are packed into a HandOverBody. Amount stays decimal, so it is
    /// serialised without binary floating-point rounding.
    /// </summary>
    public static Task<RouteCollectionDto?> HandOverRouteCollectionAsync(this HttpClient http, Guid companyId, Guid id, string receivedBy, decimal amount, string note, CancellationToken ct = default) =>
        ErpApi.PostAsync<RouteCollectionDto>(http, $"{Base(companyId)}/{id}/hand-over",
            new HandOverBody(receivedBy, amount, note), ct);

    /// <summary>
    /// The cancel reason goes as the only field of a CancelBody posted to the id's "/cancel"
    /// sub-path.
    /// </summary>
    public static Task<RouteCollectionDto?> CancelRouteCollectionAsync(this HttpClient http, Guid companyId, Guid id, string reason, CancellationToken ct = default) =>
        ErpApi.PostAsync<RouteCollectionDto>(http, $"{Base(companyId)}/{id}/cancel",
            new CancelBody(reason), ct);

    /// <summary>
    /// Sends the sheet's per-customer balance reminders on <paramref name="channel"/>; a non-empty
    /// <paramref name="ledgerIds"/> limits them to those customers.
    /// </summary>
    public static async Task<IReadOnlyList<RouteCollectionNotifyResultDto>> NotifyRouteCollectionAsync(this HttpClient http, Guid companyId, Guid id, string channel, List<Guid>? ledgerIds = null, CancellationToken ct = default) =>
        await ErpApi.PostAsync<List<RouteCollectionNotifyResultDto>>(http, $"{Base(companyId)}/{id}/notify",
            new NotifyBody(channel, ledgerIds is { Count: > 0 } ? ledgerIds : null), ct) ?? new List<RouteCollectionNotifyResultDto>();

    /// <summary>
    /// The property names of these records become the JSON field names of the request bodies, so
    /// renaming one changes what the endpoint receives.
    /// </summary>
    public sealed record HandOverBody(string ReceivedBy, decimal Amount, string Note);
    public sealed record CancelBody(string Reason);
    /// <summary>
    /// LedgerIds is null when no customers are picked. NotifyRouteCollectionAsync turns an empty
    /// list into null, so an empty selection is sent the same way as no selection.
    /// </summary>
    public sealed record NotifyBody(string Channel, List<Guid>? LedgerIds);
}
