using System.Net.Http.Json;
using ElraTro.Desktop.Client;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// The customer's active pricelist slab, if one is valid for the date - used to default a visible,
/// overridable rate into item rows.
/// </summary>
public sealed class CustomerSlabRates
{
    private readonly IReadOnlyDictionary<Guid, decimal> _rates;

    private CustomerSlabRates(string? slabName, IReadOnlyDictionary<Guid, decimal> rates)
    {
        SlabName = slabName;
        _rates = rates;
    }

    /// <summary>The slab's name, or null when the customer has no valid pricelist for the date.</summary>
    public string? SlabName { get; }

    public bool HasSlab => SlabName is not null;

    /// <summary>
    /// The slab's rate for an item, or null - not just zero, since a still-unpriced slab line (rate 0)
    /// must fall back to the item's own master rate rather than overwrite it with zero.
    /// </summary>
    public decimal? RateFor(Guid itemId) =>
        _rates.TryGetValue(itemId, out var rate) && rate > 0 ? rate : null;

    /// <summary>
    /// The customer's active pricelist slab for the given date. A missing pricelist or a failed
    /// lookup simply yields <see cref="None"/>; only a requested cancellation is passed on.
    /// </summary>
    public static async Task<CustomerSlabRates> LoadAsync(HttpClient http, Guid companyId, Guid ledgerId,
        DateTime date, CancellationToken ct = default)
    {
        // An empty company or customer id means nothing is chosen yet, so no request is sent.
        if (companyId == Guid.Empty || ledgerId == Guid.Empty)
            return None;

        try
        {
            var result = await ErpApi.GetAsync<ActivePricing>(http,
                $"api/v1/companies/{companyId}/pricelists/customers/{ledgerId}/active-pricing?voucherDate={date:yyyy-MM-dd}", ct);
            // A missing body or no active slab gives the shared empty instance, so callers can
            // compare with None or test HasSlab.
            if (result is null || !result.HasActiveSlab)
                return None;

            return new CustomerSlabRates(
                string.IsNullOrWhiteSpace(result.SlabName) ? "Price list" : result.SlabName!.Trim(),
                result.ItemRates ?? new Dictionary<Guid, decimal>());
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            return None;
        }
    }

    /// <summary>
    /// Shared empty instance; its dictionary is never written to, so sharing is harmless.
    /// </summary>
    public static readonly CustomerSlabRates None =
        new(null, new Dictionary<Guid, decimal>());

    private sealed record ActivePricing(bool HasActiveSlab, string? SlabName, Dictionary<Guid, decimal> ItemRates);
}

/// <summary>
/// One editable line in the production entry grid: how many units of an item were produced,
/// plus an optional note. Quantity and note are two-way bound; OriginalQty/OriginalNotes are the
/// loaded baseline the row is compared against to tell whether it needs saving.
/// </summary>
public partial class ProductionEntryRow : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(ProductionValue))]
    private decimal _quantityProduced;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string? _notes;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] [CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(FavouriteMark))] private bool _isFavourite;

    public Guid StockItemId { get; init; }
    public string ItemName { get; init; } = string.Empty;
    public string GroupName { get; init; } = string.Empty;

    /// <summary>Cost per unit of what was produced.</summary>
    public decimal CostRate { get; init; }
    public string FavouriteMark => IsFavourite ? "★" : "☆";

    /// <summary>The last-loaded baseline the row is compared against.</summary>
    public decimal OriginalQty { get; set; }
    public string? OriginalNotes { get; set; }

    /// <summary>The production value for this row - qty x cost rate. Live while typing.</summary>
    public decimal ProductionValue => Math.Round(QuantityProduced * CostRate, 2, MidpointRounding.AwayFromZero);

    /// <summary>True when this row differs from its last-loaded baseline, so needs saving.</summary>
    public bool IsChanged => QuantityProduced != OriginalQty || (Notes ?? "") != (OriginalNotes ?? "");
}
