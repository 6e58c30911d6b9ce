using BranoRel.Domain.Entities.Accounting;

namespace BranoRel.Application.Features.TallyImport.Dtos;

// ══════════════════════════════════════════════════════════════════
//  UPDATE CONFIGURATION (INPUT)
// ══════════════════════════════════════════════════════════════════
public record UpdateTallySyncConfigurationDto(
    bool AutoSyncEnabled,
    TallySyncMethod SyncMethod,
    string TallyServerUrl,
    string TallyCompanyName,
    int SyncIntervalMinutes,
    string HotFolderPath,
    bool SyncMastersEnabled,
    bool SyncVouchersEnabled,
    bool AutoExportEnabled = false,
    bool ExportOnVoucherSave = false,
    bool ExportMastersEnabled = true,
    bool ExportVouchersEnabled = true,
    int ExportBatchDays = 15,
    int ExportBatchSize = 100,
    string SyncScheduleType = "Interval",
    string? DailySyncTime = null,
    bool ExportWithoutInventory = false,
    bool BusinessHoursOnly = false,
    string BusinessHoursStartTime = "09:00",
    string BusinessHoursEndTime = "20:00"
);

// ══════════════════════════════════════════════════════════════════
//  CONNECTION TEST RESULT DTO
// ══════════════════════════════════════════════════════════════════
public record TallyConnectionTestResultDto(
    bool IsConnected,
    string ActiveCompanyName,
    string TallyVersion,
    IReadOnlyList<string> OpenCompanies,
    string ErrorMessage
);

// ══════════════════════════════════════════════════════════════════
//  BATCH SUMMARY DTO
// ══════════════════════════════════════════════════════════════════
public record DateBatchSummaryDto(
    int BatchNumber,
    int TotalBatches,
    string FromDate,
    string ToDate,
    int VouchersCreated,
    int VouchersSkipped,
    string Status,
    int WarningsCount
);
