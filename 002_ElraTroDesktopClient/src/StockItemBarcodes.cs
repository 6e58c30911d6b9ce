using ElraTro.Desktop.Client.Apis;
using BranoRel.Application.Features.Inventory.Commands;
using BranoRel.Application.Features.Inventory.Dtos;

namespace ElraTro.Desktop.Client;

/// <summary>
/// Editing an item's barcode without losing the rest of it.
/// <para>
/// <see cref="IInventoryApi.UpdateStockItemAsync"/> rewrites EVERY column, and
/// <see cref="UpdateStockItemCommand"/>'s constructor defaults its optional
/// extended fields to null — a save built from just name + price + barcode used
/// to wipe the part number, aliases, units, item group and favourite flag of any
/// item that had them. So a barcode edit always runs off the item AS LOADED,
/// built by the one shared builder both the Edit dialog and the bulk step use.
/// </para>
/// <para>
/// It lives in the Client — the View's only way to the API — so an edit screen
/// never reaches into <see cref="UpdateStockItemCommand"/> and its thirty-odd
/// constructor defaults itself; that is exactly how this bug used to get in.
/// </para>
/// </summary>
public static class StockItemBarcodes
{
    /// <summary>
    /// Returns <paramref name="item"/> unchanged except that its barcode is now
    /// <paramref name="barcode"/> — every other field, optional extended fields
    /// included, carried across exactly as loaded.
    /// </summary>
    public static UpdateStockItemCommand WithBarcode(StockItemDto item, Guid companyId, string barcode) =>
        new(item.Id, companyId, item.Name, item.SalesRate, item.PurchaseRate,
            item.HsnCode, item.GstRatePercent,
            item.Aliases is null ? null : [.. item.Aliases],
            item.PartNumber,
            // The ONE deliberate difference from a plain save.
            barcode,
            item.AlternateUnitId, item.AlternateUnitConversionFactor,
            item.ItemGroupId, item.IsFavorite, item.UanCode, item.ProductType, item.Category,
            item.StockCategoryId, item.Moq, item.Material, item.NetWeight, item.GrossWeight,
            item.LeadTime, item.Description);

    /// <summary>
    /// Stamps a server-issued barcode onto each of <paramref name="items"/>
    /// that has none, through the same builder the item edit dialog uses.
    /// </summary>
    /// <remarks>
    /// An item that still has a barcode is left alone. A failure on one item is
    /// reported back rather than thrown: the others were real and are already
    /// saved server-side — a counter must not lose THEIR edit over one neighbour's
    /// barcode.
    /// </remarks>
    public static async Task<Result> MakeMissingAsync(
        IElraTroClient client, Guid companyId, IEnumerable<StockItemDto> items, CancellationToken ct = default)
    {
        var updated = new List<StockItemDto>();
        var failed = new List<(StockItemDto Item, string Reason)>();
        // Duplicate ids are collapsed to their first occurrence, so one item is never issued two
        // barcodes in one run.
        foreach (var item in items.GroupBy(i => i.Id).Select(g => g.First()))
        {
            // An item that already has a barcode is never overwritten; blank or whitespace-only
            // counts as none.
            if (!string.IsNullOrWhiteSpace(item.Barcode)) continue;
            try
            {
                // The group and category are sent along with the request for the barcode; the
                // issued code is used only if the update after it succeeds.
                var issued = await client.HttpClient.PostAsync<BranoRel.Application.Features.Inventory.Barcodes.IssuedBarcodeDto>(
                    $"api/v1/companies/{companyId}/barcode-generation/generate",
                    new { itemGroupId = item.ItemGroupId, stockCategoryId = item.StockCategoryId }, ct);
                // If the update fails after a code was issued, the item is listed under Failed and
                // that issued code is not applied to it.
                updated.Add(await client.Inventory.UpdateStockItemAsync(companyId, item.Id, WithBarcode(item, companyId, issued.Code), ct));
            }
            catch (Exception ex) { failed.Add((item, ErpApi.Friendly(ex))); }
        }
        return new Result(updated, failed);
    }

    /// <param name="Updated">Items stamped with a barcode.</param>
    /// <param name="Failed">
    /// Items left untouched, paired with why. Rolling the lot back when one of
    /// them failed would be wrong — the ones that worked are still
    /// saved server-side, so the counter would lose edits that are in fact live. The
    /// caller decides how to say so.
    /// </param>
    public sealed record Result(
        IReadOnlyList<StockItemDto> Updated,
        IReadOnlyList<(StockItemDto Item, string Reason)> Failed);
}
