using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Accounting;

/// <summary>
/// A company's MarketConnect link: where the market API is, the keys both ways, the auto-sync
/// schedule, which modules sync, and the outcome of the latest run.
/// </summary>
public class MarketSyncConfiguration : BaseAuditableEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }
    public string MarketApiUrl { get; private set; } = null!;
    public string? MarketApiKey { get; private set; }
    /// <summary>The key the market sends with its calls into this ERP.</summary>
    public string InboundApiKey { get; private set; } = null!;

    public bool AutoSyncEnabled { get; private set; }
    public int SyncIntervalMinutes { get; private set; }

    public bool SyncCustomersEnabled { get; private set; }
    public bool SyncSalesmenAndTargetsEnabled { get; private set; }
    public bool SyncSalesOrdersEnabled { get; private set; }
    public bool SyncSalesInvoicesEnabled { get; private set; }
    public bool SyncPointsEnabled { get; private set; }
    public bool SyncItemMasterEnabled { get; private set; }
    public bool SyncPriceListsEnabled { get; private set; }
    public bool SyncItemDispatchTrackEnabled { get; private set; }

    public DateTime? LastSyncTime { get; private set; }
    public string? LastSyncStatus { get; private set; }
    public string? LastErrorMessage { get; private set; }
    public string? LastSyncDetailsJson { get; private set; }

    private MarketSyncConfiguration() { } // EF Core

    /// <summary>
    /// Left out, the market key is null, the inbound key is generated, auto sync is off with a
    /// 15-minute interval and every module is on.
    /// </summary>
    public MarketSyncConfiguration(
        Guid companyId,
        string marketApiUrl,
        string? marketApiKey = null,
        string? inboundApiKey = null,
        bool autoSyncEnabled = false,
        int syncIntervalMinutes = 15,
        bool syncCustomersEnabled = true,
        bool syncSalesmenAndTargetsEnabled = true,
        bool syncSalesOrdersEnabled = true,
        bool syncSalesInvoicesEnabled = true,
        bool syncPointsEnabled = true,
        bool syncItemMasterEnabled = true,
        bool syncPriceListsEnabled = true,
        bool syncItemDispatchTrackEnabled = true)
    {
        CompanyId = Guard.AgainstEmpty(companyId, nameof(companyId));
        UpdateSettings(marketApiUrl, marketApiKey,
            string.IsNullOrWhiteSpace(inboundApiKey) ? Guid.NewGuid().ToString("N") : inboundApiKey,
            autoSyncEnabled, syncIntervalMinutes,
            syncCustomersEnabled, syncSalesmenAndTargetsEnabled, syncSalesOrdersEnabled, syncSalesInvoicesEnabled,
            syncPointsEnabled, syncItemMasterEnabled, syncPriceListsEnabled, syncItemDispatchTrackEnabled);
    }

    /// <summary>Every setting is replaced, both keys included.</summary>
    public void UpdateSettings(
        string marketApiUrl,
        string? marketApiKey,
        string inboundApiKey,
        bool autoSyncEnabled,
        int syncIntervalMinutes,
        bool syncCustomersEnabled,
        bool syncSalesmenAndTargetsEnabled,
        bool syncSalesOrdersEnabled,
        bool syncSalesInvoicesEnabled,
        bool syncPointsEnabled,
        bool syncItemMasterEnabled,
        bool syncPriceListsEnabled,
        bool syncItemDispatchTrackEnabled)
    {
        MarketApiUrl = Guard.AgainstNullOrWhiteSpace(marketApiUrl, nameof(marketApiUrl)).Trim();
        MarketApiKey = marketApiKey;
        InboundApiKey = Guard.AgainstNullOrWhiteSpace(inboundApiKey, nameof(inboundApiKey));
        AutoSyncEnabled = autoSyncEnabled;
        SyncIntervalMinutes = syncIntervalMinutes;
        SyncCustomersEnabled = syncCustomersEnabled;
        SyncSalesmenAndTargetsEnabled = syncSalesmenAndTargetsEnabled;
        SyncSalesOrdersEnabled = syncSalesOrdersEnabled;
        SyncSalesInvoicesEnabled = syncSalesInvoicesEnabled;
        SyncPointsEnabled = syncPointsEnabled;
        SyncItemMasterEnabled = syncItemMasterEnabled;
        SyncPriceListsEnabled = syncPriceListsEnabled;
        SyncItemDispatchTrackEnabled = syncItemDispatchTrackEnabled;
    }

    /// <summary>Keeps the latest run's outcome, stamped with server UTC; a failure replaces an earlier success.</summary>
    public void RecordSyncOutcome(string status, string? errorMessage, string? detailsJson)
    {
        LastSyncTime = DateTime.UtcNow;
        LastSyncStatus = status;
        LastErrorMessage = errorMessage;
        LastSyncDetailsJson = detailsJson;
    }
}
