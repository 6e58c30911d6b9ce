using BranoRel.Domain.Entities.Accounting;

namespace BranoRel.Application.Features.TallyImport.Dtos;

/// <summary>
/// Configuration for TallyPrime bidirectional sync.
/// Contains URL, direction settings, and last sync state.
/// </summary>
public record TallySyncConfigurationDto(
    Guid CompanyId,
    bool AutoSyncEnabled,
    TallySyncMethod SyncMethod,
    string? TallyServerUrl,
    string? TallyCompanyName,
    int SyncIntervalMinutes,
    string? HotFolderPath,
    bool SyncMastersEnabled,
    bool SyncVouchersEnabled,
    long LastMasterAlterId,
    long LastVoucherAlterId,
    DateTime? LastSyncTime,
    string? LastSyncStatus,
    string? LastErrorMessage,
    string? LastSyncDetailsJson,
    // Export / Push settings (ERP → Tally)
    bool AutoExportEnabled = false,
    bool ExportOnVoucherSave = false,
    bool ExportMastersEnabled = true,
    bool ExportVouchersEnabled = true,
    int ExportBatchDays = 15,
    int ExportBatchSize = 100,
    DateTime? LastExportTime = null,
    string? LastExportStatus = null,
    string? LastExportErrorMessage = null,
    // Scheduling & business hours
    string SyncScheduleType = "Interval",
    string? DailySyncTime = null,
    bool ExportWithoutInventory = false,
    bool BusinessHoursOnly = false,
    string BusinessHoursStartTime = "09:00",
    string BusinessHoursEndTime = "20:00");
