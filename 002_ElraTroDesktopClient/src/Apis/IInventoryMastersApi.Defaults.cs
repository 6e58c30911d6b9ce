/*
 * Supplies default interface bodies so an implementation without these server features still
 * compiles and runs. Read-style members fall back to empty or built-in data, while write members
 * throw NotSupportedException. The defaults route through other interface members: item history
 * calls GetStockQueryAsync, and rate history wraps GetItemHistoryRatesAsync. An implementation
 * that overrides only those underlying members therefore also changes these results.
 */
using BranoRel.Application.Features.Inventory.Commands;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Application.Features.Inventory.GstRates;
using BranoRel.Application.Features.Inventory.RateHistory;

namespace ElraTro.Desktop.Client.Apis;

public partial interface IInventoryMastersApi
{
    // Optional members with fallback behaviour; implementations may override these.
    Task<StockItemQueryDto> GetItemHistoryAsync(Guid companyId, Guid stockItemId, Guid? partyLedgerId, CancellationToken ct = default)
        => GetStockQueryAsync(companyId, stockItemId, ct: ct);

    /// <summary>
    /// partyLedgerId and asOfDate are ignored here, and the per-party map is always empty. Only the
    /// history rates come from GetItemHistoryRatesAsync, whose own default is also empty.
    /// </summary>
    async Task<ItemRateHistoryDto> GetItemRateHistoryAsync(Guid companyId, bool purchase, Guid? partyLedgerId,
        DateOnly? asOfDate = null, CancellationToken ct = default)
    {
        IReadOnlyDictionary<Guid, PartyLastRateDto> partyRates = new Dictionary<Guid, PartyLastRateDto>();
        var historyRates = await GetItemHistoryRatesAsync(companyId, purchase, ct);
        return new ItemRateHistoryDto(partyRates, historyRates);
    }

    /// <summary>
    /// Reports the alert as disabled with a 0 percent threshold, so callers see "off" rather than
    /// an error.
    /// </summary>
    Task<PurchaseRateAlertSettingsDto> GetPurchaseRateAlertAsync(Guid companyId, CancellationToken ct = default)
        => Task.FromResult(new PurchaseRateAlertSettingsDto(false, 0m));

    /// <summary>
    /// Callers that change this setting must be ready for NotSupportedException on implementations
    /// that do not override it.
    /// </summary>
    Task<PurchaseRateAlertSettingsDto> SetPurchaseRateAlertAsync(Guid companyId, bool enabled, decimal percent, CancellationToken ct = default)
        => throw new NotSupportedException("This server has no purchase rate alert setting.");

    Task<IReadOnlyDictionary<Guid, decimal>> GetItemHistoryRatesAsync(Guid companyId, bool purchase,
        CancellationToken ct = default)
        => Task.FromResult<IReadOnlyDictionary<Guid, decimal>>(new Dictionary<Guid, decimal>());

    /// <summary>
    /// Builds the list from StandardGstRates.All. Each entry has a null id and is marked standard
    /// and active, with AcceptedByPortal taken from IsPortalRate. activeOnly makes no difference
    /// because every entry is active.
    /// </summary>
    Task<IReadOnlyCollection<GstTaxRateDto>> GetGstRatesAsync(Guid companyId, bool activeOnly = false, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyCollection<GstTaxRateDto>>(StandardGstRates.All
            .Select(r => new GstTaxRateDto(null, r, null, IsStandard: true, IsActive: true,
                0, AcceptedByPortal: StandardGstRates.IsPortalRate(r)))
            .ToList());

    Task<GstTaxRateDto> SaveGstRateAsync(Guid companyId,
        SaveGstTaxRateCommand command, CancellationToken ct = default)
        => throw new NotSupportedException("This server has no GST Rates master.");

    Task DeleteGstRateAsync(Guid companyId, Guid id, CancellationToken ct = default)
        => throw new NotSupportedException("This server has no GST Rates master.");
}
