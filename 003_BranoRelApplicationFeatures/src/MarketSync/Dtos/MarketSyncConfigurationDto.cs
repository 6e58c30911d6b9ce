/*
 * Immutable record carrying one company's market sync settings: the endpoint and keys, the
 * auto-sync interval, a switch per data category, and the outcome of the last sync.
 */
namespace BranoRel.Application.Features.MarketSync.Dtos;

/// <summary>
/// Positional record, so equality compares every field; only the four last-sync fields are
/// nullable.
/// </summary>
public record MarketSyncConfigurationDto(
    Guid Id,
    Guid CompanyId,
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
    bool SyncItemDispatchTrackEnabled,
    DateTime? LastSyncTime,
    string? LastSyncStatus,
    string? LastErrorMessage,
    string? LastSyncDetailsJson);
