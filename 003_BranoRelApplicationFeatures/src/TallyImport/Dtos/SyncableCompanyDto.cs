using System;

namespace BranoRel.Application.Features.TallyImport.Dtos
{
    /// <summary>
    /// Per-company sync/export switches needed to run the automatic
    /// pull and push cycle.
    /// </summary>
    public record SyncableCompanyDto(
        Guid CompanyId,
        string CompanyName,
        bool IsActive,
        bool AutoSyncEnabled,
        bool AutoExportEnabled,
        bool SyncMastersEnabled,
        bool SyncVouchersEnabled,
        bool ExportMastersEnabled,
        bool ExportVouchersEnabled,
        string TallyCompanyName,
        int SyncIntervalMinutes,
        bool ExportWithoutInventory = false);
}
