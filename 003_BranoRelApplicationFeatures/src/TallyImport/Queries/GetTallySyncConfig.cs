/*
 * Returns one company's Tally sync settings as a DTO, read without change tracking. If the company
 * has no stored row, it returns a DTO of fixed defaults instead of null. Otherwise it copies the
 * stored fields, reads exportWithoutInventory from the last-sync-details JSON, and fills in
 * "09:00" or "20:00" when a business-hours bound is missing.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.TallyImport.Dtos;

namespace BranoRel.Application.Features.TallyImport.Queries;

public record GetTallySyncConfigQuery(Guid CompanyId) : IRequest<TallySyncConfigurationDto>, ICompanyScopedRequest;

public class GetTallySyncConfigQueryHandler : IRequestHandler<GetTallySyncConfigQuery, TallySyncConfigurationDto>
{
    private readonly IApplicationDbContext _db;
    public GetTallySyncConfigQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<TallySyncConfigurationDto> Handle(GetTallySyncConfigQuery request, CancellationToken cancellationToken)
    {
        var config = await _db.TallySyncConfigurations
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.CompanyId == request.CompanyId, cancellationToken);

        // The defaults are positional, so their order must match the DTO constructor. Reading
        // against the mapping below, the first values are: auto-sync off, DirectHttp, a localhost
        // server URL, no company name, a 15-minute interval, no hot folder, masters and vouchers
        // enabled, and both last alter ids at 0.
        if (config is null)
        {
            // Return default blank config
            return new TallySyncConfigurationDto(
                request.CompanyId, 
                false, 
                Domain.Entities.Accounting.TallySyncMethod.DirectHttp,
                "http://localhost:9009", 
                null, 
                15, 
                null, 
                true, 
                true, 
                0, 
                0, 
                null, 
                null, 
                null,
                null,
                false,
                false,
                true,
                true,
                15,  // default export batch days
                100, // default export batch size
                null,
                null,
                null,
                "Interval",    // default sync schedule type
                null,          // default daily sync time
                false,         // exportWithoutInventory default
                false,         // BusinessHoursOnly default
                "09:00",       // BusinessHoursStartTime default
                "20:00"        // BusinessHoursEndTime default
            );
        }

        // Read exportWithoutInventory from JSON
        bool exportWithoutInventory = false;
        // exportWithoutInventory has no column of its own and comes from the JSON root instead. A
        // blank string, a missing property or unparsable JSON all leave it false.
        if (!string.IsNullOrWhiteSpace(config.LastSyncDetailsJson))
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(config.LastSyncDetailsJson);
                // GetBoolean throws when the property is not a JSON true or false (for example the
                // string "yes"). The empty catch absorbs that too, so the value stays false.
                if (doc.RootElement.TryGetProperty("exportWithoutInventory", out var eob))
                    exportWithoutInventory = eob.GetBoolean();
            }
            catch { /* ignore malformed JSON */ }
        }

        // This call uses the same positional order as the default DTO above. Only the
        // business-hours bounds get a fallback here; other nullable fields pass through as null.
        return new TallySyncConfigurationDto(
            config.CompanyId,
            config.AutoSyncEnabled,
            config.SyncMethod,
            config.TallyServerUrl,
            config.TallyCompanyName,
            config.SyncIntervalMinutes,
            config.HotFolderPath,
            config.SyncMastersEnabled,
            config.SyncVouchersEnabled,
            config.LastMasterAlterId,
            config.LastVoucherAlterId,
            config.LastSyncTime,
            config.LastSyncStatus,
            config.LastErrorMessage,
            config.LastSyncDetailsJson,
            config.AutoExportEnabled,
            config.ExportOnVoucherSave,
            config.ExportMastersEnabled,
            config.ExportVouchersEnabled,
            config.ExportBatchDays,
            config.ExportBatchSize,
            config.LastExportTime,
            config.LastExportStatus,
            config.LastExportErrorMessage,
            config.SyncScheduleType,
            config.DailySyncTime,
            exportWithoutInventory,
            config.BusinessHoursOnly,
            config.BusinessHoursStartTime ?? "09:00",
            config.BusinessHoursEndTime   ?? "20:00"
        );
    }
}
