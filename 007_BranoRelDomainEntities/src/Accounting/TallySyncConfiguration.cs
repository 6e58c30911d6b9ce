using System.Text.Json;
using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Accounting;

/// <summary>
/// Tally integration configuration for a company.
/// </summary>
public class TallySyncConfiguration : BaseAuditableEntity, ICompanyScoped
{
    /// <summary>
    /// After this many CONSECUTIVE scheduled failures, the schedule falls back
    /// to the much longer <see cref="SlowedRetryIntervalMinutes"/> instead of
    /// retrying every few minutes.
    ///
    /// <para>
    /// The count resets to zero on any scheduled run that does not end
    /// <c>Failed</c>, which returns the schedule to its normal interval.
    /// </para>
    /// </summary>
    public const int MaxConsecutiveScheduledFailures = 3;

    /// <summary>The longer interval used while the schedule is slowed down
    /// (6 hours). The last-sync marks and alter-ids stay, so a later success
    /// picks up exactly where it stopped.</summary>
    public const int SlowedRetryIntervalMinutes = 360;
    /// <summary>
    /// Guarded non-empty in the public constructor; no method changes it afterwards.
    /// </summary>
    public Guid CompanyId { get; private set; }
    
    public bool AutoSyncEnabled { get; private set; } = false;
    
    public TallySyncMethod SyncMethod { get; private set; } = TallySyncMethod.DirectHttp;
    
    /// <summary>
    /// Blank URLs fall back to this same default in both the constructor and UpdateSettings.
    /// </summary>
    public string TallyServerUrl { get; private set; } = "http://localhost:9009";
    
    public string? TallyCompanyName { get; private set; }

    /// <summary>
    /// How pulls are scheduled. Values: Interval, DailyTime.
    /// </summary>
    public string SyncScheduleType { get; private set; } = "Interval";

    /// <summary>"HH:mm" time of day used when SyncScheduleType == DailyTime; null otherwise.</summary>
    public string? DailySyncTime { get; private set; }
    
    /// <summary>
    /// At least 1 minute, enforced by the constructor and UpdateSettings.
    /// </summary>
    public int SyncIntervalMinutes { get; private set; } = 15;
    
    public string? HotFolderPath { get; private set; }
    
    public bool SyncMastersEnabled { get; private set; } = true;
    
    public bool SyncVouchersEnabled { get; private set; } = true;
    
    // ===== EXPORT (ERP → Tally) SETTINGS =====
    
    /// <summary>
    /// Automatically export data to Tally on schedule.
    /// </summary>
    public bool AutoExportEnabled { get; private set; } = false;
    
    /// <summary>
    /// Export voucher immediately when it is posted (real-time).
    /// </summary>
    public bool ExportOnVoucherSave { get; private set; } = false;
    
    /// <summary>
    /// Export masters (ledgers, stock items, godowns, units, groups) to Tally.
    /// </summary>
    public bool ExportMastersEnabled { get; private set; } = true;
    
    /// <summary>
    /// Export vouchers (sales, purchase, receipt, payment, journal, etc) to Tally.
    /// </summary>
    public bool ExportVouchersEnabled { get; private set; } = true;
    
    /// <summary>
    /// Number of days per export batch.
    /// </summary>
    public int ExportBatchDays { get; private set; } = 15;
    
    /// <summary>
    /// Maximum number of transactions per export batch file.
    /// </summary>
    public int ExportBatchSize { get; private set; } = 100;

    /// <summary>
    /// Only process during the configured business hours.
    /// </summary>
    public bool BusinessHoursOnly { get; private set; }

    /// <summary>
    /// Business-hours start time in HH:mm (24-hour local time).
    /// </summary>
    public string? BusinessHoursStartTime { get; private set; } = "09:00";

    /// <summary>
    /// Business-hours end time in HH:mm (24-hour local time).
    /// </summary>
    public string? BusinessHoursEndTime { get; private set; } = "20:00";
    
    public DateTime? LastSyncTime { get; private set; }
    
    public string? LastSyncStatus { get; private set; }
    
    public string? LastErrorMessage { get; private set; }

    /// <summary>
    /// JSON snapshot of the last import's masters/vouchers caught, grouped by
    /// type/name with details. Null until the first one.
    /// </summary>
    public string? LastSyncDetailsJson { get; private set; }

    /// <summary>
    /// Consecutive scheduled runs that ended <c>Failed</c> since the last one
    /// that didn't. See <see cref="MaxConsecutiveScheduledFailures"/>.
    /// </summary>
    public int ConsecutiveScheduledFailureCount { get; private set; }

    public DateTime? LastExportTime { get; private set; }
    
    public string? LastExportStatus { get; private set; }
    
    public string? LastExportErrorMessage { get; private set; }

    /// <summary>The interval to use for the NEXT scheduled run: the configured
    /// one until <see cref="MaxConsecutiveScheduledFailures"/> consecutive
    /// failures, then the much longer <see cref="SlowedRetryIntervalMinutes"/>.
    /// Reads as <c>SyncIntervalMinutes</c> again the moment any run succeeds
    /// (the counter has already reset to zero by then).</summary>
    public int ScheduledRetryIntervalMinutes =>
        ConsecutiveScheduledFailureCount >= MaxConsecutiveScheduledFailures
            ? Math.Max(SyncIntervalMinutes, SlowedRetryIntervalMinutes)
            : SyncIntervalMinutes;

    /// <summary>
    /// Record the outcome of a SCHEDULED run and report whether this outcome is
    /// the one that slowed the schedule down — true exactly once, on the
    /// failure that reaches <see cref="MaxConsecutiveScheduledFailures"/>, so
    /// the caller can send a single notification rather than one per failure.
    /// Any outcome other than "Failed" resets the count.
    /// </summary>
    public bool RegisterScheduledOutcome(string status)
    {
        // The comparison is exact and case-sensitive, so "failed" or any other status resets the
        // count.
        if (status == "Failed")
        {
            ConsecutiveScheduledFailureCount++;
            // Returns true only when the count reaches exactly 3. A fourth or later failure
            // returns false, so the caller notifies once.
            return ConsecutiveScheduledFailureCount == MaxConsecutiveScheduledFailures;
        }

        ConsecutiveScheduledFailureCount = 0;
        return false;
    }

    /// <summary>Start fresh — only the failure count is cleared; the alter-ids
    /// already synced stay, since forgetting them would re-import everything.</summary>
    public void ResetScheduledFailureCount()
    {
        // LastMasterAlterId and LastVoucherAlterId are untouched. ResetAlterIds is the separate
        // way to clear them.
        ConsecutiveScheduledFailureCount = 0;
    }

    private TallySyncConfiguration() { } // EF Core
    
    public TallySyncConfiguration(
        Guid companyId,
        bool autoSyncEnabled = false,
        TallySyncMethod syncMethod = TallySyncMethod.DirectHttp,
        string tallyServerUrl = "http://localhost:9009",
        string? tallyCompanyName = null,
        int syncIntervalMinutes = 15,
        string? hotFolderPath = null,
        bool syncMastersEnabled = true,
        bool syncVouchersEnabled = true,
        bool autoExportEnabled = false,
        bool exportOnVoucherSave = false,
        bool exportMastersEnabled = true,
        bool exportVouchersEnabled = true,
        int exportBatchDays = 15,
        int exportBatchSize = 100,
        string syncScheduleType = "Interval",
        string? dailySyncTime = null,
        bool businessHoursOnly = false,
        string businessHoursStartTime = "09:00",
        string businessHoursEndTime = "20:00")
    {
        // An empty company id is rejected by the guard.
        CompanyId = Guard.AgainstEmpty(companyId, nameof(companyId));
        AutoSyncEnabled = autoSyncEnabled;
        SyncMethod = syncMethod;
        TallyServerUrl = string.IsNullOrWhiteSpace(tallyServerUrl)
            ? "http://localhost:9009"
            : tallyServerUrl.Trim();
        // Unlike SetTallyCompanyName, this keeps an empty string after trimming rather than
        // turning it into null.
        TallyCompanyName = tallyCompanyName?.Trim();
        SyncIntervalMinutes = Math.Max(1, syncIntervalMinutes);
        HotFolderPath = hotFolderPath?.Trim();
        SyncMastersEnabled = syncMastersEnabled;
        SyncVouchersEnabled = syncVouchersEnabled;
        AutoExportEnabled = autoExportEnabled;
        ExportOnVoucherSave = exportOnVoucherSave;
        ExportMastersEnabled = exportMastersEnabled;
        ExportVouchersEnabled = exportVouchersEnabled;
        ExportBatchDays = Math.Max(1, exportBatchDays);
        // Same minimums as UpdateSettings: 1 minute, 1 day, 10 transactions.
        ExportBatchSize = Math.Max(10, exportBatchSize);
        SyncScheduleType = string.IsNullOrWhiteSpace(syncScheduleType) ? "Interval" : syncScheduleType.Trim();
        DailySyncTime = dailySyncTime?.Trim();
        BusinessHoursOnly = businessHoursOnly;
        BusinessHoursStartTime = string.IsNullOrWhiteSpace(businessHoursStartTime) ? "09:00" : businessHoursStartTime.Trim();
        BusinessHoursEndTime = string.IsNullOrWhiteSpace(businessHoursEndTime) ? "20:00" : businessHoursEndTime.Trim();
    }
    
    public void SetTallyCompanyName(string? tallyCompanyName)
    {
        // Blank becomes null here, which differs from the constructor and UpdateSettings.
        TallyCompanyName = string.IsNullOrWhiteSpace(tallyCompanyName) ? null : tallyCompanyName.Trim();
    }

    /// <summary>
    /// Update configuration settings
    /// </summary>
    public void UpdateSettings(
        bool autoSyncEnabled,
        TallySyncMethod syncMethod,
        string tallyServerUrl,
        string? tallyCompanyName,
        int syncIntervalMinutes,
        string? hotFolderPath,
        bool syncMastersEnabled,
        bool syncVouchersEnabled,
        bool autoExportEnabled = false,
        bool exportOnVoucherSave = false,
        bool exportMastersEnabled = true,
        bool exportVouchersEnabled = true,
        int exportBatchDays = 15,
        int exportBatchSize = 100,
        string syncScheduleType = "Interval",
        string? dailySyncTime = null,
        bool businessHoursOnly = false,
        string businessHoursStartTime = "09:00",
        string businessHoursEndTime = "20:00")
    {
        // Every setting is overwritten, including export and business-hours fields left at their
        // defaults. A caller that omits them resets them to those defaults.
        AutoSyncEnabled = autoSyncEnabled;
        SyncMethod = syncMethod;
        TallyServerUrl = string.IsNullOrWhiteSpace(tallyServerUrl) 
            ? "http://localhost:9009" 
            : tallyServerUrl.Trim();
        // Trimmed but not nulled, so whitespace-only input becomes an empty string.
        TallyCompanyName = tallyCompanyName?.Trim();
        SyncIntervalMinutes = Math.Max(1, syncIntervalMinutes);
        HotFolderPath = hotFolderPath?.Trim();
        SyncMastersEnabled = syncMastersEnabled;
        SyncVouchersEnabled = syncVouchersEnabled;
        
        // Export settings
        AutoExportEnabled = autoExportEnabled;
        ExportOnVoucherSave = exportOnVoucherSave;
        ExportMastersEnabled = exportMastersEnabled;
        ExportVouchersEnabled = exportVouchersEnabled;
        ExportBatchDays = Math.Max(1, exportBatchDays);
        ExportBatchSize = Math.Max(10, exportBatchSize);
        SyncScheduleType = string.IsNullOrWhiteSpace(syncScheduleType) ? "Interval" : syncScheduleType.Trim();
        DailySyncTime = dailySyncTime?.Trim();

        // The start and end strings are not checked as times here; IsWithinBusinessHours treats
        // unparseable values as always open.
        BusinessHoursOnly = businessHoursOnly;
        BusinessHoursStartTime = string.IsNullOrWhiteSpace(businessHoursStartTime) ? "09:00" : businessHoursStartTime.Trim();
        BusinessHoursEndTime = string.IsNullOrWhiteSpace(businessHoursEndTime) ? "20:00" : businessHoursEndTime.Trim();
    }

    public bool IsWithinBusinessHours(DateTime time)
    {
        // When the filter is off, every time counts as business hours.
        if (!BusinessHoursOnly)
            return true;

        if (string.IsNullOrWhiteSpace(BusinessHoursStartTime) || string.IsNullOrWhiteSpace(BusinessHoursEndTime))
            return true;

        // An unparseable start or end means "always open" rather than "never open", so bad input
        // never stops processing.
        if (!TimeSpan.TryParse(BusinessHoursStartTime, out var start) ||
            !TimeSpan.TryParse(BusinessHoursEndTime, out var end))
        {
            return true;
        }

        // Only the time of day is compared. The DateTime's kind is ignored, so the caller must
        // pass the local time the hours are written in.
        var currentTime = time.TimeOfDay;
        // Both ends are inclusive. With 09:00-20:00, 20:00:00 is inside but 20:00:01 is not. Equal
        // start and end give a single instant.
        if (start <= end)
            return currentTime >= start && currentTime <= end;

        // Overnight business window (e.g. 22:00 - 06:00).
        return currentTime >= start || currentTime <= end;
    }
    
    public void SetSyncDetailsJson(string? detailsJson)
    {
        // Overwrites the details directly, without the exportWithoutInventory carry-over that
        // RecordSyncOutcome applies.
        LastSyncDetailsJson = detailsJson;
    }
    
    public void RecordSyncOutcome(string status, long? latestMasterAlterId, long? latestVoucherAlterId, string? errorMessage = null, string? detailsJson = null)
    {
        // Stamped with server UTC at the moment of recording, not taken from the run itself.
        LastSyncTime = DateTime.UtcNow;
        LastSyncStatus = status;
        LastErrorMessage = errorMessage;
        // Preserve the export error flag if Tally rejected the company's export
        // earlier; empty new details leave the stored ones untouched.
        if (!string.IsNullOrWhiteSpace(LastSyncDetailsJson) && 
            LastSyncDetailsJson.Contains("exportWithoutInventory", StringComparison.OrdinalIgnoreCase))
        {
            // If there's new details, carry the export error flag over into them
            if (!string.IsNullOrWhiteSpace(detailsJson))
            {
                // This parses the stored details, not the new ones. A non-boolean flag value or
                // malformed JSON throws into the catch below.
                try
                {
                    // Check whether the stored details have exportWithoutInventory set
                    var hasExportError = false;
                    using (var newDoc = System.Text.Json.JsonDocument.Parse(LastSyncDetailsJson))
                    {
                        if (newDoc.RootElement.TryGetProperty("exportWithoutInventory", out var hasFlag) && hasFlag.GetBoolean())
                        {
                            hasExportError = true;
                        }
                    }
                    
                    if (hasExportError)
                    {
                        // Merge export error info with new details
                        var merged = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object?>>(detailsJson) ?? [];
                        merged["exportWithoutInventory"] = true;
                        detailsJson = System.Text.Json.JsonSerializer.Serialize(merged);
                    }
                }
                catch
                {
                    // Fail silently
                }
                // On a parse failure the new details are stored as given, and the carried flag is
                // lost.
                LastSyncDetailsJson = detailsJson;
            }
        }
        else
        {
            LastSyncDetailsJson = detailsJson;
        }
        
        // Alter-ids only move forward. A smaller or missing id from this run keeps the stored one,
        // so a partial pull never rewinds progress.
        if (latestMasterAlterId.HasValue && latestMasterAlterId.Value > LastMasterAlterId)
        {
            LastMasterAlterId = latestMasterAlterId.Value;
        }
        
        if (latestVoucherAlterId.HasValue && latestVoucherAlterId.Value > LastVoucherAlterId)
        {
            LastVoucherAlterId = latestVoucherAlterId.Value;
        }
    }
    
    public long LastMasterAlterId { get; private set; }
    
    public long LastVoucherAlterId { get; private set; }
    
    public void RecordExportOutcome(string status, string? errorMessage = null)
    {
        // Export status is stored separately from the sync (pull) status and does not touch the
        // failure counter or alter-ids.
        LastExportTime = DateTime.UtcNow;
        LastExportStatus = status;
        LastExportErrorMessage = errorMessage;
    }
    
    public void ResetAlterIds()
    {
        // Zero means nothing has been synced yet, so the next pull fetches everything again. This
        // is the only path that lowers these values.
        LastMasterAlterId = 0;
        LastVoucherAlterId = 0;
    }
}
