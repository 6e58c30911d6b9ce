/*
 * Creates or updates a company's single Tally sync configuration from a request DTO, after
 * rejecting a Tally company name that another active company already uses. Handle looks the
 * configuration up by CompanyId, builds a new one or applies the DTO's settings to the existing
 * one, resets its scheduled failure count, then merges the exportWithoutInventory flag into the
 * stored sync-details JSON before a single SaveChangesAsync. The returned DTO mirrors the saved
 * entity, except that exportWithoutInventory is echoed from the request and missing business-hours
 * times get default values. The uniqueness check is public and static, taking the context as a
 * parameter, so it can run without a handler instance.
 */
using System.Text.Json;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.TallyImport.Dtos;
using BranoRel.Domain.Entities.Accounting;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.TallyImport.Commands;

/// <summary>
/// Configures the automatic Tally sync for a company.
/// </summary>
public record UpdateTallySyncConfigCommand(
    Guid CompanyId,
    UpdateTallySyncConfigurationDto Dto) : IRequest<TallySyncConfigurationDto>, ICompanyScopedRequest;

public class UpdateTallySyncConfigCommandHandler : IRequestHandler<UpdateTallySyncConfigCommand, TallySyncConfigurationDto>
{
    private readonly IApplicationDbContext _db;

    public UpdateTallySyncConfigCommandHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<TallySyncConfigurationDto> Handle(UpdateTallySyncConfigCommand request, CancellationToken cancellationToken)
    {
        // A Tally company already mapped to another active ConnectERP company is refused, as
        // map-tally-company refuses it.
        var name = request.Dto.TallyCompanyName?.Trim();
        // A null, empty or whitespace-only name skips the uniqueness check, so clearing the Tally
        // company name can never raise a conflict.
        if (!string.IsNullOrEmpty(name))
            await EnsureTallyCompanyNotMappedElsewhereAsync(_db, request.CompanyId, name, cancellationToken);

        // The lookup result decides between creating and updating; no configuration row is written
        // for the company before this point.
        var config = await _db.TallySyncConfigurations
            .FirstOrDefaultAsync(c => c.CompanyId == request.CompanyId, cancellationToken);

        if (config == null)
        {
            config = new TallySyncConfiguration(
                request.CompanyId,
                request.Dto.AutoSyncEnabled,
                request.Dto.SyncMethod,
                request.Dto.TallyServerUrl,
                request.Dto.TallyCompanyName,
                request.Dto.SyncIntervalMinutes,
                request.Dto.HotFolderPath,
                request.Dto.SyncMastersEnabled,
                request.Dto.SyncVouchersEnabled,
                request.Dto.AutoExportEnabled,
                request.Dto.ExportOnVoucherSave,
                request.Dto.ExportMastersEnabled,
                request.Dto.ExportVouchersEnabled,
                request.Dto.ExportBatchDays,
                request.Dto.ExportBatchSize,
                request.Dto.SyncScheduleType,
                request.Dto.DailySyncTime,
                request.Dto.BusinessHoursOnly,
                request.Dto.BusinessHoursStartTime,
                request.Dto.BusinessHoursEndTime);
            
            // Add only registers the new entity; nothing reaches the database until
            // SaveChangesAsync below, after the details JSON has been set.
            _db.TallySyncConfigurations.Add(config);
        }
        else
        {
            config.UpdateSettings(
                request.Dto.AutoSyncEnabled,
                request.Dto.SyncMethod,
                request.Dto.TallyServerUrl,
                request.Dto.TallyCompanyName,
                request.Dto.SyncIntervalMinutes,
                request.Dto.HotFolderPath,
                request.Dto.SyncMastersEnabled,
                request.Dto.SyncVouchersEnabled,
                request.Dto.AutoExportEnabled,
                request.Dto.ExportOnVoucherSave,
                request.Dto.ExportMastersEnabled,
                request.Dto.ExportVouchersEnabled,
                request.Dto.ExportBatchDays,
                request.Dto.ExportBatchSize,
                request.Dto.SyncScheduleType,
                request.Dto.DailySyncTime,
                request.Dto.BusinessHoursOnly,
                request.Dto.BusinessHoursStartTime,
                request.Dto.BusinessHoursEndTime);
        }

        // A fresh configuration always starts with a clean failure budget.
        config.ResetScheduledFailureCount();

        string syncDetailsJson;
        try
        {
            // Existing details are kept and only the exportWithoutInventory key is overwritten, so
            // other stored keys survive; for example {"a":1} with the flag true becomes
            // {"a":1,"exportWithoutInventory":true}. Values deserialized as object come back as
            // JsonElement and serialize to the same JSON.
            var detailsDict = string.IsNullOrWhiteSpace(config.LastSyncDetailsJson)
                ? new Dictionary<string, object>()
                : JsonSerializer.Deserialize<Dictionary<string, object>>(config.LastSyncDetailsJson!) ?? new Dictionary<string, object>();

            detailsDict["exportWithoutInventory"] = request.Dto.ExportWithoutInventory;

            syncDetailsJson = JsonSerializer.Serialize(detailsDict);
        }
        catch
        {
            // Stored JSON that cannot be read as an object lands here, and the whole details text
            // is replaced by a one-key object, so any earlier content is lost rather than failing
            // the save.
            syncDetailsJson = "{\"exportWithoutInventory\":" + (request.Dto.ExportWithoutInventory ? "true" : "false") + "}";
        }
        
        // Use SetSyncDetailsJson for the entity
        config.SetSyncDetailsJson(syncDetailsJson);


        // One save covers the new or updated settings, the reset failure count and the details
        // JSON together.
        await _db.SaveChangesAsync(cancellationToken);

        // exportWithoutInventory is taken from the request instead of being parsed back out of the
        // JSON, and null business-hours times are reported as 09:00 and 20:00 without being
        // stored.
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
            request.Dto.ExportWithoutInventory,
            config.BusinessHoursOnly,
            config.BusinessHoursStartTime ?? "09:00",
            config.BusinessHoursEndTime ?? "20:00");
    }

    /// <summary>
    /// Throws a conflict naming the active company that already holds this Tally company (compared
    /// case-insensitively): one Tally company can feed only one ConnectERP company.
    /// </summary>
    public static async Task EnsureTallyCompanyNotMappedElsewhereAsync(IApplicationDbContext db, Guid companyId, string name, CancellationToken ct)
    {
        // Joining to Companies means only configurations of active companies count, and the
        // caller's own company is excluded. Both sides are upper-cased, so "abc" and "ABC"
        // collide. The query returns the first clashing company's name, or null when there is
        // none.
        var mappedTo = await db.TallySyncConfigurations.AsNoTracking()
            .Join(db.Companies.AsNoTracking(), c => c.CompanyId, co => co.Id,
                (c, co) => new { c, co })
            .Where(x => x.c.CompanyId != companyId
                        && x.co.IsActive
                        && x.c.TallyCompanyName != null
                        && x.c.TallyCompanyName.ToUpper() == name.ToUpper())
            .Select(x => x.co.Name)
            .FirstOrDefaultAsync(ct);

        if (mappedTo is not null)
        {
            // The message names the company that already holds the mapping, so the user can see
            // where to remove it.
            throw new BranoRel.Shared.Exceptions.ConflictException(
                $"Tally company '{name}' is already mapped to ConnectERP company '{mappedTo}'. " +
                "One Tally company can feed only one ConnectERP company.");
        }
    }
}
