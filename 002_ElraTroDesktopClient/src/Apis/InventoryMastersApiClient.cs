/*
 * Wraps the company-scoped inventory master-data endpoints of a REST API: units, GST rates, item
 * groups, stock categories, stock items, BOMs, rate history and the purchase-rate alert setting.
 * Each method builds a relative URL under api/v1/companies/{companyId} and sends it through the
 * one injected HttpClient. GET and DELETE go straight through the client, and POST and PUT bodies
 * go through the ErpJson helpers. Most methods turn a non-success status into an ApiException via
 * ApiException.FromAsync and read the body with ErpJson.ReadErpJsonAsync. A few lookups return a
 * fallback value instead of throwing. The class keeps no state besides the client, so calls may be
 * made in any order.
 */
using System.Net.Http.Json;
using BranoRel.Application.Features.Inventory.Commands;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Application.Features.Inventory.GstRates;
using System.Net;
using BranoRel.Application.Features.Inventory.RateHistory;

namespace ElraTro.Desktop.Client.Apis;

/// <summary>
/// Implements IInventoryMastersApi, so callers depend on the interface and this class only
/// translates each call into one HTTP request, or two in the rate-history fallback.
/// </summary>
internal class InventoryMastersApiClient : IInventoryMastersApi
{
    /// <summary>
    /// Every request uses a relative path, so the injected client must already carry a BaseAddress;
    /// HttpClient rejects relative URIs without one. The client is stored but never disposed here.
    /// </summary>
    private readonly HttpClient _client;

    /// <summary>
    /// Shape of the next-code response body; only its Code value is read, in
    /// GetNextMasterCodeAsync.
    /// </summary>
    private sealed record NextCodeResponse(string Code);

    public InventoryMastersApiClient(HttpClient client)
    {
        _client = client;
    }

    /// <summary>
    /// Lists units for one company; a failed status throws with the server response attached via
    /// ApiException.FromAsync.
    /// </summary>
    public async Task<IReadOnlyCollection<UnitDto>> GetUnitsAsync(Guid companyId, CancellationToken ct = default)
    {
        var response = await _client.GetAsync($"api/v1/companies/{companyId}/units", ct);
        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to get units");

        var result = await ErpJson.ReadErpJsonAsync<IReadOnlyCollection<UnitDto>>(response.Content, ct);
        // When the reader yields null, for example for a JSON null body, an empty array is
        // returned, so list callers never receive null. The other list methods in this class
        // follow the same pattern.
        return result ?? Array.Empty<UnitDto>();
    }

    /// <summary>
    /// Posts the command as the body to the units collection and returns the created unit as the
    /// server sends it back.
    /// </summary>
    public async Task<UnitDto> CreateUnitAsync(Guid companyId, CreateUnitCommand command, CancellationToken ct = default)
    {
        var response = await ErpJson.PostAsErpJsonAsync(_client, $"api/v1/companies/{companyId}/units", command, ct);
        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to create unit");

        return await ErpJson.ReadErpJsonAsync<UnitDto>(response.Content, ct);
    }

    /// <summary>
    /// The unit id travels in the path, and the command travels as the PUT body.
    /// </summary>
    public async Task<UnitDto> UpdateUnitAsync(Guid companyId, Guid id, UpdateUnitCommand command, CancellationToken ct = default)
    {
        var response = await ErpJson.PutAsErpJsonAsync(_client, $"api/v1/companies/{companyId}/units/{id}", command, ct);
        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to update unit");

        return await ErpJson.ReadErpJsonAsync<UnitDto>(response.Content, ct);
    }

    /// <summary>
    /// Returns nothing on success; the only signal of failure is the thrown ApiException.
    /// </summary>
    public async Task DeleteUnitAsync(Guid companyId, Guid id, CancellationToken ct = default)
    {
        var response = await _client.DeleteAsync($"api/v1/companies/{companyId}/units/{id}", ct);
        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to delete unit");
    }

    /// <summary>
    /// With activeOnly false, no query string is sent at all, so the server's own default filtering
    /// applies rather than an explicit activeOnly=false.
    /// </summary>
    public async Task<IReadOnlyCollection<GstTaxRateDto>> GetGstRatesAsync(Guid companyId, bool activeOnly = false, CancellationToken ct = default)
    {
        // With activeOnly true, the URL becomes
        // api/v1/companies/{companyId}/gst-rates?activeOnly=true.
        var response = await _client.GetAsync($"api/v1/companies/{companyId}/gst-rates{(activeOnly ? "?activeOnly=true" : "")}", ct);
        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to get GST rates");

        var result = await ErpJson.ReadErpJsonAsync<IReadOnlyCollection<GstTaxRateDto>>(response.Content, ct);
        return result ?? Array.Empty<GstTaxRateDto>();
    }

    public async Task<GstTaxRateDto> SaveGstRateAsync(Guid companyId, SaveGstTaxRateCommand command, CancellationToken ct = default)
    {
        // A non-null GstTaxRateId selects PUT to gst-rates/{id} to update that rate, and null
        // selects POST to the collection to create one. The same command object is the body in
        // both cases, so the id is also sent inside it.
        var response = command.GstTaxRateId is { } existingId
            ? await ErpJson.PutAsErpJsonAsync(_client, $"api/v1/companies/{companyId}/gst-rates/{existingId}", command, ct)
            : await ErpJson.PostAsErpJsonAsync(_client, $"api/v1/companies/{companyId}/gst-rates", command, ct);

        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to save GST rate");

        return await ErpJson.ReadErpJsonAsync<GstTaxRateDto>(response.Content, ct);
    }

    public async Task DeleteGstRateAsync(Guid companyId, Guid id, CancellationToken ct = default)
    {
        var response = await _client.DeleteAsync($"api/v1/companies/{companyId}/gst-rates/{id}", ct);
        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to delete GST rate");
    }

    /// <summary>
    /// Item groups follow the same list, create, update and delete route layout as units, under
    /// item-groups.
    /// </summary>
    public async Task<IReadOnlyCollection<StockItemGroupDto>> GetItemGroupsAsync(Guid companyId, CancellationToken ct = default)
    {
        var response = await _client.GetAsync($"api/v1/companies/{companyId}/item-groups", ct);
        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to get item groups");

        var result = await ErpJson.ReadErpJsonAsync<IReadOnlyCollection<StockItemGroupDto>>(response.Content, ct);
        return result ?? Array.Empty<StockItemGroupDto>();
    }

    public async Task<StockItemGroupDto> CreateItemGroupAsync(Guid companyId, CreateStockItemGroupCommand command, CancellationToken ct = default)
    {
        var response = await ErpJson.PostAsErpJsonAsync(_client, $"api/v1/companies/{companyId}/item-groups", command, ct);
        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to create item group");

        return await ErpJson.ReadErpJsonAsync<StockItemGroupDto>(response.Content, ct);
    }

    public async Task<StockItemGroupDto> UpdateItemGroupAsync(Guid companyId, Guid id, UpdateStockItemGroupCommand command, CancellationToken ct = default)
    {
        var response = await ErpJson.PutAsErpJsonAsync(_client, $"api/v1/companies/{companyId}/item-groups/{id}", command, ct);
        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to update item group");

        return await ErpJson.ReadErpJsonAsync<StockItemGroupDto>(response.Content, ct);
    }

    public async Task DeleteItemGroupAsync(Guid companyId, Guid id, CancellationToken ct = default)
    {
        var response = await _client.DeleteAsync($"api/v1/companies/{companyId}/item-groups/{id}", ct);
        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to delete item group");
    }

    /// <summary>
    /// Stock categories use the same route layout, under stock-categories.
    /// </summary>
    public async Task<IReadOnlyCollection<StockCategoryDto>> GetStockCategoriesAsync(Guid companyId, CancellationToken ct = default)
    {
        var response = await _client.GetAsync($"api/v1/companies/{companyId}/stock-categories", ct);
        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to get stock categories");

        var result = await ErpJson.ReadErpJsonAsync<IReadOnlyCollection<StockCategoryDto>>(response.Content, ct);
        return result ?? Array.Empty<StockCategoryDto>();
    }

    public async Task<StockCategoryDto> CreateStockCategoryAsync(Guid companyId, CreateStockCategoryCommand command, CancellationToken ct = default)
    {
        var response = await ErpJson.PostAsErpJsonAsync(_client, $"api/v1/companies/{companyId}/stock-categories", command, ct);
        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to create stock category");

        return await ErpJson.ReadErpJsonAsync<StockCategoryDto>(response.Content, ct);
    }

    public async Task<StockCategoryDto> UpdateStockCategoryAsync(Guid companyId, Guid id, UpdateStockCategoryCommand command, CancellationToken ct = default)
    {
        var response = await ErpJson.PutAsErpJsonAsync(_client, $"api/v1/companies/{companyId}/stock-categories/{id}", command, ct);
        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to update stock category");

        return await ErpJson.ReadErpJsonAsync<StockCategoryDto>(response.Content, ct);
    }

    public async Task DeleteStockCategoryAsync(Guid companyId, Guid id, CancellationToken ct = default)
    {
        var response = await _client.DeleteAsync($"api/v1/companies/{companyId}/stock-categories/{id}", ct);
        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to delete stock category");
    }

    /// <summary>
    /// With category true, the request goes to stock-categories/next-code, and with false it goes
    /// to item-groups/next-code. Unlike most methods, any non-success status returns null instead
    /// of throwing, so callers must handle a missing code.
    /// </summary>
    public async Task<string?> GetNextMasterCodeAsync(Guid companyId, bool category, CancellationToken ct = default)
    {
        var segment = category ? "stock-categories" : "item-groups";
        var response = await _client.GetAsync($"api/v1/companies/{companyId}/{segment}/next-code", ct);
        if (!response.IsSuccessStatusCode) return null;
        var body = await ErpJson.ReadErpJsonAsync<NextCodeResponse>(response.Content, ct);
        // A null body also yields null, because Code is read through the null-conditional
        // operator.
        return body?.Code;
    }

    /// <summary>
    /// The side query value is purchase or sales, chosen by the flag. A failed status or a null
    /// body yields an empty dictionary rather than an exception. This method also serves as the 404
    /// fallback in GetItemRateHistoryAsync.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, decimal>> GetItemHistoryRatesAsync(Guid companyId,
        bool purchase, CancellationToken ct = default)
    {
        var response = await _client.GetAsync(
            $"api/v1/companies/{companyId}/stock-items/history-rates?side={(purchase ? "purchase" : "sales")}", ct);
        if (!response.IsSuccessStatusCode)
            return new Dictionary<Guid, decimal>();

        return await ErpJson.ReadErpJsonAsync<Dictionary<Guid, decimal>>(response.Content, ct)
               ?? new Dictionary<Guid, decimal>();
    }

    /// <summary>
    /// A null, empty or whitespace-only search sends no query string. Otherwise the term is
    /// escaped, so a term such as A&amp;B is sent as searchTerm=A%26B and cannot split into extra
    /// parameters.
    /// </summary>
    public async Task<IReadOnlyCollection<StockItemDto>> GetStockItemsAsync(Guid companyId, string? search = null, CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/stock-items";
        if (!string.IsNullOrWhiteSpace(search))
            url += "?searchTerm=" + Uri.EscapeDataString(search);

        var response = await _client.GetAsync(url, ct);
        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to get stock items");

        var result = await ErpJson.ReadErpJsonAsync<IReadOnlyCollection<StockItemDto>>(response.Content, ct);
        return result ?? Array.Empty<StockItemDto>();
    }

    public async Task<StockItemDto> CreateStockItemAsync(Guid companyId, CreateStockItemCommand command, CancellationToken ct = default)
    {
        var response = await ErpJson.PostAsErpJsonAsync(_client, $"api/v1/companies/{companyId}/stock-items", command, ct);
        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to create stock item");

        return await ErpJson.ReadErpJsonAsync<StockItemDto>(response.Content, ct);
    }

    public async Task<StockItemDto> UpdateStockItemAsync(Guid companyId, Guid id, UpdateStockItemCommand command, CancellationToken ct = default)
    {
        var response = await ErpJson.PutAsErpJsonAsync(_client, $"api/v1/companies/{companyId}/stock-items/{id}", command, ct);
        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to update stock item");

        return await ErpJson.ReadErpJsonAsync<StockItemDto>(response.Content, ct);
    }

    public async Task DeleteStockItemAsync(Guid companyId, Guid id, CancellationToken ct = default)
    {
        var response = await _client.DeleteAsync($"api/v1/companies/{companyId}/stock-items/{id}", ct);
        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to delete stock item");
    }

    /// <summary>
    /// Bulk delete uses POST to delete-many with a body of the form {"ids": [...]} built from an
    /// anonymous object, rather than an HTTP DELETE.
    /// </summary>
    public async Task<int> DeleteStockItemsAsync(Guid companyId, IReadOnlyList<Guid> ids, CancellationToken ct = default)
    {
        var response = await ErpJson.PostAsErpJsonAsync(_client,
            $"api/v1/companies/{companyId}/stock-items/delete-many", new { ids }, ct);
        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to delete the stock items");

        var result = await ErpJson.ReadErpJsonAsync<DeleteManyResult>(response.Content, ct);
        // Returns the server's Deleted count, or 0 when the body reads as null.
        return result?.Deleted ?? 0;
    }

    /// <summary>
    /// The optional dates are collected first so that "?" is added once and "&amp;" only between
    /// parameters. Both dates give ?fromDate=yyyy-MM-dd&amp;toDate=yyyy-MM-dd, only toDate gives
    /// ?toDate=yyyy-MM-dd, and neither gives a bare URL.
    /// </summary>
    public async Task<StockItemQueryDto> GetStockQueryAsync(Guid companyId, Guid stockItemId, DateOnly? fromDate = null, DateOnly? toDate = null, CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/stock-items/{stockItemId}/stock-query";
        var qp = new List<string>();
        if (fromDate.HasValue) qp.Add($"fromDate={fromDate.Value:yyyy-MM-dd}");
        if (toDate.HasValue) qp.Add($"toDate={toDate.Value:yyyy-MM-dd}");
        if (qp.Count > 0) url += "?" + string.Join("&", qp);
        var response = await _client.GetAsync(url, ct);
        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to get stock query");
        return await ErpJson.ReadErpJsonAsync<StockItemQueryDto>(response.Content, ct);
    }

    /// <summary>
    /// Calls the same stock-query endpoint as GetStockQueryAsync, filtered by party instead of by
    /// date. A null id or Guid.Empty both mean no party filter.
    /// </summary>
    public async Task<StockItemQueryDto> GetItemHistoryAsync(Guid companyId, Guid stockItemId,
        Guid? partyLedgerId, CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/stock-items/{stockItemId}/stock-query";
        if (partyLedgerId is { } pid && pid != Guid.Empty)
            url += $"?partyLedgerId={pid}";

        var response = await _client.GetAsync(url, ct);
        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to get item history");

        return await ErpJson.ReadErpJsonAsync<StockItemQueryDto>(response.Content, ct);
    }

    public async Task<ItemRateHistoryDto> GetItemRateHistoryAsync(Guid companyId, bool purchase,
        Guid? partyLedgerId, DateOnly? asOfDate = null, CancellationToken ct = default)
    {
        // side is always the first parameter, so the optional parameters below can safely be
        // appended with "&". For example, purchase with a party id gives
        // rate-history?side=purchase&partyLedgerId={id}.
        var url = $"api/v1/companies/{companyId}/stock-items/rate-history?side={(purchase ? "purchase" : "sales")}";
        if (partyLedgerId is { } pid && pid != Guid.Empty)
            url += $"&partyLedgerId={pid}";
        if (asOfDate.HasValue)
            url += $"&asOfDate={asOfDate.Value:yyyy-MM-dd}";

        // Guid.Empty is treated like null here too, and asOfDate uses the same yyyy-MM-dd format
        // as the stock query.
        var response = await _client.GetAsync(url, ct);

        // 404: fall back to item-level rates only, no last-rate signal.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            // The 404 check must come before the IsSuccessStatusCode test, since 404 is a
            // non-success status and would otherwise throw. This second request itself never
            // throws on a bad status, so the fallback path yields an empty party map plus whatever
            // item-level rates were available.
            var items = await GetItemHistoryRatesAsync(companyId, purchase, ct);
            return new ItemRateHistoryDto(
                new Dictionary<Guid, PartyLastRateDto>(), items);
        }

        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to get item rate history");

        // A null body yields empty maps for both the party last rates and the item rates, never
        // null.
        return await ErpJson.ReadErpJsonAsync<ItemRateHistoryDto>(response.Content, ct)
               ?? new ItemRateHistoryDto(
                   new Dictionary<Guid, PartyLastRateDto>(), new Dictionary<Guid, decimal>());
    }

    /// <summary>
    /// As with rate history, the 404 check precedes the general failure check. A missing setting
    /// reads as disabled with a 0 percent threshold, and other failures still throw.
    /// </summary>
    public async Task<PurchaseRateAlertSettingsDto> GetPurchaseRateAlertAsync(Guid companyId,
        CancellationToken ct = default)
    {
        var response = await _client.GetAsync(
            $"api/v1/companies/{companyId}/settings/purchase-rate-alert", ct);
        // 404: degrade to "disabled".
        if (response.StatusCode == HttpStatusCode.NotFound)
            return new PurchaseRateAlertSettingsDto(false, 0m);
        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to get the purchase rate alert setting");

        return await ErpJson.ReadErpJsonAsync<PurchaseRateAlertSettingsDto>(response.Content, ct)
               ?? new PurchaseRateAlertSettingsDto(false, 0m);
    }

    /// <summary>
    /// companyId appears both in the route and inside the command body. The server's saved values
    /// are returned, not the arguments passed in.
    /// </summary>
    public async Task<PurchaseRateAlertSettingsDto> SetPurchaseRateAlertAsync(Guid companyId,
        bool enabled, decimal percent, CancellationToken ct = default)
    {
        var response = await ErpJson.PutAsErpJsonAsync(_client,
            $"api/v1/companies/{companyId}/settings/purchase-rate-alert",
            new SetPurchaseRateAlertSettingsCommand(companyId, enabled, percent), ct);
        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to save the purchase rate alert setting");

        // The ! operator adds no runtime null check; whatever the reader yields is returned as is.
        return await ErpJson.ReadErpJsonAsync<PurchaseRateAlertSettingsDto>(response.Content, ct)!;
    }

    /// <summary>
    /// BOMs are listed and created under a specific stock item's route.
    /// </summary>
    public async Task<IReadOnlyCollection<BomDto>> GetBomsAsync(Guid companyId, Guid stockItemId, CancellationToken ct = default)
    {
        var response = await _client.GetAsync($"api/v1/companies/{companyId}/stock-items/{stockItemId}/boms", ct);
        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to get stock item boms");

        var result = await ErpJson.ReadErpJsonAsync<IReadOnlyCollection<BomDto>>(response.Content, ct);
        return result ?? Array.Empty<BomDto>();
    }

    public async Task<BomDto> CreateBomAsync(Guid companyId, Guid stockItemId, CreateStockItemBomCommand command, CancellationToken ct = default)
    {
        var response = await ErpJson.PostAsErpJsonAsync(_client, $"api/v1/companies/{companyId}/stock-items/{stockItemId}/boms", command, ct);
        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to create bom");

        return await ErpJson.ReadErpJsonAsync<BomDto>(response.Content, ct);
    }

    /// <summary>
    /// Update and delete address a BOM by its own id under stock-items/boms, without the owning
    /// stock item id, unlike list and create.
    /// </summary>
    public async Task<BomDto> UpdateBomAsync(Guid companyId, Guid bomId, UpdateStockItemBomCommand command, CancellationToken ct = default)
    {
        var response = await ErpJson.PutAsErpJsonAsync(_client, $"api/v1/companies/{companyId}/stock-items/boms/{bomId}", command, ct);
        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to update bom");

        return await ErpJson.ReadErpJsonAsync<BomDto>(response.Content, ct);
    }

    public async Task DeleteBomAsync(Guid companyId, Guid bomId, CancellationToken ct = default)
    {
        var response = await _client.DeleteAsync($"api/v1/companies/{companyId}/stock-items/boms/{bomId}", ct);
        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to delete bom");
    }

    /// <summary>
    /// The row list itself is posted as a bare JSON array, with no wrapper object. The server's
    /// import summary is returned.
    /// </summary>
    public async Task<ImportBomsResultDto> ImportBomsAsync(Guid companyId, List<ImportBomRowInput> rows, CancellationToken ct = default)
    {
        var response = await ErpJson.PostAsErpJsonAsync(_client, $"api/v1/companies/{companyId}/stock-items/import-boms", rows, ct);
        if (!response.IsSuccessStatusCode)
            throw await ApiException.FromAsync(response, "Failed to import boms");
        return await ErpJson.ReadErpJsonAsync<ImportBomsResultDto>(response.Content, ct);
    }

    /// <summary>
    /// Shape of the delete-many response; only its Deleted count is used.
    /// </summary>
    private sealed record DeleteManyResult(int Deleted);
}
