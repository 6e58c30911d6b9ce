/*
 * Immutable record holding the editable market sync settings.
 */
namespace BranoRel.Application.Features.MarketSync.Dtos;

/// <summary>
/// It mirrors the settings fields but leaves out Id, CompanyId and the last-sync result fields, so
/// those cannot be supplied here.
/// </summary>
public record UpdateMarketSyncConfigurationDto(
    string MarketApiUrl,
    string MarketApiKey,
    string InboundApiKey,
    bool AutoSyncEnabled,
    int SyncIntervalMinutes,
    bool SyncCustomersEnabled,
    bool SyncSalesmenAndTargetsEnabled,
    bool SyncSalesOrdersEnabled,
    bool SyncSalesInvoicesEnabled,
    bool SyncPointsEnabled,
    bool SyncItemMasterEnabled,
    bool SyncPriceListsEnabled,
    bool SyncItemDispatchTrackEnabled);
