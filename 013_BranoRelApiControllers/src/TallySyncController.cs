/*
 * Exposes company-scoped HTTP endpoints that configure and drive data exchange between a company
 * and a local Tally installation, plus downloads for the connector that runs beside it. Some
 * actions resolve ICurrentUserService and IApplicationDbContext from the request's services, check
 * company access, and then read or write TallySyncConfiguration rows and sync logs themselves. The
 * rest pass their inputs to MediatR queries and commands and return the results unchanged. The
 * connector is served two ways: as a generated .bat file wrapping a PowerShell script, or as
 * zipped executables cached in the temp folder. The zips can be fetched with the DataImport.Manage
 * permission, or anonymously with a token that CreateConnectorDownloadLink must issue in the same
 * process within the previous fifteen minutes.
 */
using System.Collections.Concurrent;
using System.Security.Claims;
using Asp.Versioning;
using BranoRel.Api.Controllers;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.TallyImport.Commands;
using BranoRel.Application.Features.TallyImport.Dtos;
using BranoRel.Application.Features.TallyImport.Queries;
using BranoRel.Domain.Entities.Accounting;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace BranoRel.Api.Controllers;

/// <summary>
/// API Controller for Tally Prime ODBC/XML Auto-Sync Connectivity.
/// Manages connection settings, triggers real-time web & hot-folder synchronization,
/// and retrieves full import execution & error logs.
/// </summary>
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/tally-sync")]
[Authorize]
public class TallySyncController : BaseApiController
{
    /// <summary>
    /// Lists the companies the current person may link a Tally company to.
    ///
    /// Deliberately NOT entitlement-filtered: unlike the tenant-wide
    /// /tally-sync/configurations listing this is meant to back a dropdown
    /// in a company Tally-link dialog, where the administrator picks the ERP
    /// company being linked and cannot be locked out of any of them - including
    /// the very company whose Import Data entitlement they would be about to
    /// grant. The DataImport.Manage permission alone governs exposure; the
    /// result is scoped to the current user's accessible companies, so a
    /// company-limited administrator still sees only their own.
    /// </summary>
    [HttpGet("~/api/v{version:apiVersion}/tally-sync/syncable-companies")]
    [HasPermission("DataImport.Manage")]
    [ProducesResponseType(typeof(IReadOnlyList<SyncableCompanyDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<IReadOnlyList<SyncableCompanyDto>>> GetSyncableCompanies(
        [FromQuery] bool onlyConfigured = false,
        CancellationToken ct = default)
    {
        // Services are resolved from the request's scope at call time rather than injected through
        // the constructor. The current user supplies the set of company ids this caller may see.
        var currentUser = HttpContext.RequestServices.GetRequiredService<ICurrentUserService>();
        var db = HttpContext.RequestServices.GetRequiredService<IApplicationDbContext>();
        // Captured into a local so the query can use it as a list filter. An empty set of
        // accessible ids yields an empty result, not an error.
        var accessibleCompanyIds = currentUser.AccessibleCompanyIds;

        // This is a left outer join. The group join into configs followed by DefaultIfEmpty keeps
        // every accessible company, and c is null for a company with no configuration. The second
        // where removes those null rows only when onlyConfigured is true. Example: three
        // accessible companies with one configured give three rows by default and one row with
        // onlyConfigured=true.
        var rows = await (
            from co in db.Companies.AsNoTracking()
            where accessibleCompanyIds.Contains(co.Id)
            join c in db.TallySyncConfigurations.AsNoTracking() on co.Id equals c.CompanyId into configs
            from c in configs.DefaultIfEmpty()
            where !onlyConfigured || c != null
            select new
            {
                // Every configuration-derived field is guarded by c != null. Unconfigured
                // companies therefore get false flags, a null Tally name and the 15-minute
                // interval default, and the projection never dereferences a missing row.
                co.Id,
                co.Name,
                co.IsActive,
                AutoSyncEnabled = c != null && c.AutoSyncEnabled,
                AutoExportEnabled = c != null && c.AutoExportEnabled,
                SyncMastersEnabled = c != null && c.SyncMastersEnabled,
                SyncVouchersEnabled = c != null && c.SyncVouchersEnabled,
                ExportMastersEnabled = c != null && c.ExportMastersEnabled,
                ExportVouchersEnabled = c != null && c.ExportVouchersEnabled,
                TallyCompanyName = c != null ? c.TallyCompanyName : null,
                SyncIntervalMinutes = c != null ? c.SyncIntervalMinutes : 15,
                LastSyncDetailsJson = c != null ? c.LastSyncDetailsJson : null
            }).ToListAsync(ct);

        // The DTO is shaped in memory after ToListAsync, because parsing LastSyncDetailsJson with
        // System.Text.Json cannot run inside the database query.
        var companies = rows.Select(x =>
        {
            // Stays false when the details are missing, blank, unparsable, not a JSON object, lack
            // the property, or hold a value that is not a boolean.
            var exportWithoutInventory = false;
            // Blank or whitespace-only details skip parsing entirely, which avoids the exception
            // Parse would throw on empty input.
            if (!string.IsNullOrWhiteSpace(x.LastSyncDetailsJson))
            {
                // JsonDocument.Parse throws on malformed text. TryGetProperty throws when the root
                // is not an object, and GetBoolean throws when the value is not true or false. The
                // empty catch turns all three cases into the false default, so one bad row cannot
                // fail the whole listing.
                try
                {
                    // JsonDocument uses pooled buffers, and the using releases them as soon as the
                    // flag has been read.
                    using var details = System.Text.Json.JsonDocument.Parse(x.LastSyncDetailsJson);
                    // The lookup is case-sensitive and reads only the root-level key
                    // exportWithoutInventory. A nested or differently cased key is ignored.
                    if (details.RootElement.TryGetProperty("exportWithoutInventory", out var flag))
                        exportWithoutInventory = flag.GetBoolean();
                }
                catch { }
            }

            // Arguments are positional and must stay in the SyncableCompanyDto constructor's
            // order. The parsed export flag is the last argument.
            return new SyncableCompanyDto(
                x.Id, x.Name, x.IsActive, x.AutoSyncEnabled, x.AutoExportEnabled,
                x.SyncMastersEnabled, x.SyncVouchersEnabled, x.ExportMastersEnabled, x.ExportVouchersEnabled,
                x.TallyCompanyName, x.SyncIntervalMinutes, exportWithoutInventory);
        }).ToList();

        // Returns the list in the order the database produced it; the query applies no explicit
        // ordering.
        return Ok(companies);
    }

    /// <summary>
    /// Turns Tally connectivity on for a company, or off.
    /// </summary>
    [HttpPost("enable-sync")]
    [HasPermission("DataImport.Manage")]
    [ProducesResponseType(typeof(TallySyncConfigurationDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<TallySyncConfigurationDto>> EnableSync(
        Guid companyId,
        [FromQuery] bool enabled = true,
        [FromQuery] string? tallyCompanyName = null,
        CancellationToken ct = default)
    {
        // The access check runs before any database read. A caller without access to companyId
        // therefore gets ForbiddenException even for an id that does not exist, and learns nothing
        // about whether it exists.
        var currentUser = HttpContext.RequestServices.GetRequiredService<ICurrentUserService>();
        if (!currentUser.HasAccessToCompany(companyId))
        {
            throw new BranoRel.Shared.Exceptions.ForbiddenException("You do not have access to this company.");
        }

        var db = HttpContext.RequestServices.GetRequiredService<IApplicationDbContext>();
        // The company is loaded to confirm it exists and to supply its Name as the fallback Tally
        // company name. A missing row raises NotFoundException before any configuration is
        // touched.
        var company = await db.Companies.FirstOrDefaultAsync(c => c.Id == companyId, ct)
            ?? throw new BranoRel.Shared.Exceptions.NotFoundException(nameof(Company), companyId);

        // Normalises the optional name: blank or whitespace-only input becomes null, and anything
        // else is trimmed. For example, ' North ' and 'North' are stored the same way, and '   '
        // counts as not supplied.
        tallyCompanyName = string.IsNullOrWhiteSpace(tallyCompanyName) ? null : tallyCompanyName.Trim();

        // Tracked on purpose: when a row exists, UpdateSettings changes it in place and
        // SaveChangesAsync below persists the change.
        var config = await db.TallySyncConfigurations
            .FirstOrDefaultAsync(c => c.CompanyId == companyId, ct);

        // A name this call stores (the one supplied, or the company's own name when none is
        // stored yet) gets the same check as map-tally-company: one Tally company can feed only
        // one active ConnectERP company.
        var storedName = tallyCompanyName ?? (config?.TallyCompanyName is null ? company.Name : null);
        // Worked cases for storedName: a supplied 'North' gives 'North'. Nothing supplied and no
        // stored name gives company.Name. Nothing supplied with a stored name gives null, so the
        // existing mapping is kept without being checked again. The uniqueness check runs before
        // anything is added to the context, so a clash leaves nothing pending to save.
        if (storedName is not null)
            await UpdateTallySyncConfigCommandHandler.EnsureTallyCompanyNotMappedElsewhereAsync(db, companyId, storedName, ct);

        // No configuration exists yet, so a new row is built from defaults. Import
        // (autoSyncEnabled) and export (autoExportEnabled) both take the enabled value, so
        // enabled=false creates a row with both directions off.
        if (config is null)
        {
            // Defaults: direct HTTP to a local endpoint on port 9009, an Interval schedule every
            // 15 minutes, and masters and vouchers on in both directions. Export batches cover 15
            // days and 100 items, export on voucher save is off, and no hot folder or daily time
            // is set.
            config = new TallySyncConfiguration(
                companyId: companyId,
                autoSyncEnabled: enabled,
                syncMethod: TallySyncMethod.DirectHttp,
                tallyServerUrl: "http://localhost:9009",
                tallyCompanyName: tallyCompanyName ?? company.Name,
                syncIntervalMinutes: 15,
                hotFolderPath: null,
                syncMastersEnabled: true,
                syncVouchersEnabled: true,
                autoExportEnabled: enabled,
                exportOnVoucherSave: false,
                exportMastersEnabled: true,
                exportVouchersEnabled: true,
                exportBatchDays: 15,
                exportBatchSize: 100,
                syncScheduleType: "Interval",
                dailySyncTime: null);
            // Add only stages the insert; the SaveChangesAsync below writes it.
            db.TallySyncConfigurations.Add(config);
        }
        else
        {
            // UpdateSettings replaces every setting at once, so each field this endpoint must not
            // change is passed back with its current value. Only the two enable flags and the
            // Tally company name can differ. The name falls back from the supplied value to the
            // stored value and then to the company's own name.
            config.UpdateSettings(
                autoSyncEnabled: enabled,
                syncMethod: config.SyncMethod,
                tallyServerUrl: config.TallyServerUrl,
                tallyCompanyName: tallyCompanyName ?? config.TallyCompanyName ?? company.Name,
                syncIntervalMinutes: config.SyncIntervalMinutes,
                hotFolderPath: config.HotFolderPath,
                syncMastersEnabled: config.SyncMastersEnabled,
                syncVouchersEnabled: config.SyncVouchersEnabled,
                autoExportEnabled: enabled,
                exportOnVoucherSave: config.ExportOnVoucherSave,
                exportMastersEnabled: config.ExportMastersEnabled,
                exportVouchersEnabled: config.ExportVouchersEnabled,
                exportBatchDays: config.ExportBatchDays,
                exportBatchSize: config.ExportBatchSize,
                syncScheduleType: config.SyncScheduleType,
                dailySyncTime: config.DailySyncTime);
        }

        // One save covers both the insert and the update. If the uniqueness check threw, this line
        // is never reached and nothing is written.
        await db.SaveChangesAsync(ct);

        // The response is built from the entity in memory after the save rather than from a fresh
        // query. Business-hours start and end fall back to 09:00 and 20:00 when the row holds
        // none.
        return Ok(new TallySyncConfigurationDto(
            config.CompanyId, config.AutoSyncEnabled, config.SyncMethod, config.TallyServerUrl,
            config.TallyCompanyName, config.SyncIntervalMinutes, config.HotFolderPath,
            config.SyncMastersEnabled, config.SyncVouchersEnabled, config.LastMasterAlterId, config.LastVoucherAlterId,
            config.LastSyncTime, config.LastSyncStatus, config.LastErrorMessage, config.LastSyncDetailsJson,
            config.AutoExportEnabled, config.ExportOnVoucherSave, config.ExportMastersEnabled, config.ExportVouchersEnabled,
            config.ExportBatchDays, config.ExportBatchSize, config.LastExportTime, config.LastExportStatus, config.LastExportErrorMessage,
            config.SyncScheduleType, config.DailySyncTime,
            BusinessHoursOnly: config.BusinessHoursOnly,
            BusinessHoursStartTime: config.BusinessHoursStartTime ?? "09:00",
            BusinessHoursEndTime: config.BusinessHoursEndTime ?? "20:00"));
    }

    /// <summary>
    /// Maps one ConnectERP company to one Tally company for the web/XML sync
    /// connector. Each ERP company keeps its own mapping; the same Tally
    /// company cannot map to two ERP companies, so one local Tally company
    /// can never feed two ConnectERP companies.
    /// </summary>
    [HttpPost("map-tally-company")]
    [HasPermission("DataImport.Manage")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public async Task<IActionResult> MapTallyCompany(
        Guid companyId,
        [FromQuery] string tallyCompanyName,
        CancellationToken ct = default)
    {
        // Same order as EnableSync: the access check first, then the existence check, then the
        // mapping.
        var currentUser = HttpContext.RequestServices.GetRequiredService<ICurrentUserService>();
        if (!currentUser.HasAccessToCompany(companyId))
        {
            throw new BranoRel.Shared.Exceptions.ForbiddenException("You do not have access to this company.");
        }

        var db = HttpContext.RequestServices.GetRequiredService<IApplicationDbContext>();
        // The company is loaded only to confirm it exists. Unlike EnableSync, its name is never
        // used as a fallback mapping here.
        var company = await db.Companies.FirstOrDefaultAsync(c => c.Id == companyId, ct)
            ?? throw new BranoRel.Shared.Exceptions.NotFoundException(nameof(Company), companyId);

        // Blank or whitespace input becomes null. On an existing row, null is passed on to
        // SetTallyCompanyName. On a new row, no Tally name is stored.
        var name = string.IsNullOrWhiteSpace(tallyCompanyName) ? null : tallyCompanyName.Trim();
        // Only a non-null name needs the cross-company check; a null name maps nothing, so it
        // cannot clash.
        if (name is not null)
        {
            // The comparison is case-insensitive and excludes this company. Mappings held by
            // inactive companies are ignored, so a deactivated company's Tally name can be reused.
            // A clash returns a conflict naming the company that already holds the Tally company.
            await UpdateTallySyncConfigCommandHandler.EnsureTallyCompanyNotMappedElsewhereAsync(db, companyId, name, ct);
        }

        // Tracked so that the SetTallyCompanyName change below is picked up by SaveChangesAsync.
        var config = await db.TallySyncConfigurations
            .FirstOrDefaultAsync(c => c.CompanyId == companyId, ct);

        if (config is null)
        {
            // Mapping alone must not turn sync on silently; it just records
            // the Tally company against this ERP company.
            config = new TallySyncConfiguration(
                companyId: companyId,
                autoSyncEnabled: false,
                syncMethod: TallySyncMethod.DirectHttp,
                tallyServerUrl: "http://localhost:9009",
                tallyCompanyName: name,
                syncIntervalMinutes: 15,
                hotFolderPath: null,
                syncMastersEnabled: true,
                syncVouchersEnabled: true,
                autoExportEnabled: false,
                exportOnVoucherSave: false,
                exportMastersEnabled: true,
                exportVouchersEnabled: true,
                exportBatchDays: 15,
                exportBatchSize: 100,
                syncScheduleType: "Interval",
                dailySyncTime: null);
            // Staged insert. The defaults match EnableSync's except that both enable flags are
            // false and the name is the given one, possibly null.
            db.TallySyncConfigurations.Add(config);
        }
        else
        {
            // Only the name changes on an existing row. Enable flags, server URL, schedule and
            // alter-id progress are left as they were.
            config.SetTallyCompanyName(name);
        }

        await db.SaveChangesAsync(ct);
        // Echoes the name as stored on the entity, which is null when the mapping was cleared with
        // a blank value.
        return Ok(new { companyId, tallyCompanyName = config.TallyCompanyName });
    }

    /// <summary>
    /// Returns the company-scoped Tally Sync / Export license status.
    /// The ElraTro service also checks these fields in every heartbeat/full sync response.
    /// </summary>
    [HttpGet("license-status")]
    [HasPermission("DataImport.Manage")]
    [ProducesResponseType(typeof(TallyLicenseStatusDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<TallyLicenseStatusDto>> GetLicenseStatus(Guid companyId, CancellationToken ct)
    {
        var currentUser = HttpContext.RequestServices.GetRequiredService<ICurrentUserService>();
        // An access failure throws rather than returning a status DTO, so it reaches the client
        // through whatever exception handling the pipeline has.
        if (!currentUser.HasAccessToCompany(companyId))
        {
            throw new BranoRel.Shared.Exceptions.ForbiddenException("You do not have access to this company.");
        }

        var db = HttpContext.RequestServices.GetRequiredService<IApplicationDbContext>();
        // Read-only lookup. A missing company returns 404 with a full status body rather than
        // throwing, so a polling client still receives the usual DTO shape.
        var company = await db.Companies.AsNoTracking().FirstOrDefaultAsync(c => c.Id == companyId, ct);
        if (company is null)
        {
            // The requested id is echoed back with placeholder name 'Unknown' and status
            // 'NotFound', and sync is reported as off.
            return NotFound(new TallyLicenseStatusDto(
                IsValid: false,
                CompanyId: companyId.ToString(),
                CompanyName: "Unknown",
                LicenseStatus: "NotFound",
                IsTallySyncEnabled: false,
                ExpiryDate: null,
                LicenseTier: "None",
                Message: $"Company {companyId} not found in ConnectERP."));
        }

        // Read without tracking because nothing is written. A company with no configuration counts
        // as having sync disabled.
        var config = await db.TallySyncConfigurations.AsNoTracking().FirstOrDefaultAsync(c => c.CompanyId == companyId, ct);
        var companyActive = company.IsActive;
        var companyStatus = companyActive ? "Active" : "Inactive";
        // Either direction counts: import on with export off still gives true.
        var syncEnabled = config is not null && (config.AutoSyncEnabled || config.AutoExportEnabled);

        // Optional subscription/license guard.
        var licenseGuard = HttpContext.RequestServices.GetService<BranoRel.Application.Common.Interfaces.ILicenseGuard>();
        // Uses GetService, not GetRequiredService, so the guard step is skipped when no
        // ILicenseGuard is registered. At SoftRestricted or any higher level, the response marks
        // the license invalid and sync off, whatever the company's state. The comparison relies on
        // the enum's numeric order.
        if (licenseGuard is not null && licenseGuard.Level >= BranoRel.Application.Common.Interfaces.LicenseLevel.SoftRestricted)
        {
            // The guard's own message is used when it has one; otherwise a generic not-active
            // message is used.
            return Ok(new TallyLicenseStatusDto(
                IsValid: false,
                CompanyId: company.Id.ToString(),
                CompanyName: company.Name,
                LicenseStatus: "Inactive",
                IsTallySyncEnabled: false,
                ExpiryDate: null,
                LicenseTier: "Standard",
                Message: string.IsNullOrWhiteSpace(licenseGuard.Message) ? "The ConnectERP license is not active." : licenseGuard.Message));
        }

        // Message priority: an inactive company first, then disabled sync, then the all-clear.
        // Example: an inactive company with sync switched on still gets the deactivated message.
        var message = !companyActive
            ? "Company is deactivated in ConnectERP. Data synchronization is disabled."
            : !syncEnabled
                ? "Company license is active, but Tally Sync is disabled in ConnectERP settings for this company."
                : "Company is active in ConnectERP and Tally synchronization is enabled.";

        // IsValid follows the company's active flag. No expiry is tracked on this path, so
        // ExpiryDate is null and the tier is always Standard.
        return Ok(new TallyLicenseStatusDto(
            IsValid: companyActive,
            CompanyId: company.Id.ToString(),
            CompanyName: company.Name,
            LicenseStatus: companyStatus,
            IsTallySyncEnabled: companyActive,
            ExpiryDate: null,
            LicenseTier: "Standard",
            Message: message));
    }

    /// <summary>
    /// Generates and downloads a branch/period-specific TallyPrime XML file.
    /// Enforces design rule: 1 XML per branch per date range, respecting active/inactive status and sync mappings.
    /// </summary>
    [HttpGet("download-xml")]
    [HasPermission("DataImport.Manage")]
    [ProducesResponseType(typeof(TallyExportXmlFileDto), StatusCodes.Status200OK)]
    public async Task<IActionResult> DownloadXml(
        Guid companyId,
        [FromQuery] string exportType = "All",
        [FromQuery] DateTime? fromDate = null,
        [FromQuery] DateTime? toDate = null,
        [FromQuery] bool withoutInventory = false,
        [FromQuery] bool raw = false,
        // Round-trip filters: selective download of only what changed.
        [FromQuery] DateTimeOffset? modifiedSince = null,
        [FromQuery] bool includeImported = false,
        CancellationToken ct = default)
    {
        // All filters are passed through unchanged. Null dates and a null modifiedSince are left
        // for the query to interpret.
        var result = await Mediator.Send(
            new DownloadTallyExportXmlQuery(
                companyId, exportType, fromDate, toDate, withoutInventory, modifiedSince, includeImported), ct);

        // raw=true returns the XML itself as a file download. Otherwise the whole result object,
        // XML text included, is serialised as JSON.
        if (raw)
        {
            // Encoded as UTF-8 to match the charset declared in the content type on the next line.
            var bytes = System.Text.Encoding.UTF8.GetBytes(result.XmlContent);
            return File(bytes, "application/xml; charset=utf-8", result.FileName);
        }

        return Ok(result);
    }

    /// <summary>
    /// Exports separate, downloadable TallyPrime XML files per branch for a company.
    /// Respects design rule: One XML file per branch per export transaction, with all vouchers/masters filtered by the selected branch.
    /// </summary>
    [HttpGet("branch-export")]
    [HasPermission("DataImport.Manage")]
    [ProducesResponseType(typeof(FileContentResult), StatusCodes.Status200OK)]
    public async Task<IActionResult> BranchExport(
        Guid companyId,
        [FromQuery] string exportType = "All",
        [FromQuery] DateTime? fromDate = null,
        [FromQuery] DateTime? toDate = null,
        [FromQuery] bool withoutInventory = false,
        [FromQuery] List<Guid>? branchIds = null,
        [FromQuery] bool separate = false,
        [FromQuery] string? tallyCompanyName = null,
        CancellationToken ct = default)
    {
        // The query's result already carries the bytes, content type and file name, and they are
        // handed to File unchanged. The branch list, the separate flag and the name override all
        // take effect inside the query.
        var file = await Mediator.Send(
            new DownloadBranchTallyExportQuery(companyId, exportType, fromDate, toDate, withoutInventory, branchIds, separate, tallyCompanyName), ct);

        return File(file.Content, file.ContentType, file.FileName);
    }

    /// <summary>
    /// Records a client-triggered export outcome so Tally-link Health
    /// shows the LATEST export result and participates in setup-status freshness.
    /// </summary>
    [HttpPost("record-export-outcome")]
    [HasPermission("DataImport.Manage")]
    public async Task<IActionResult> RecordExportOutcome(
        Guid companyId,
        [FromBody] RecordTallyExportOutcomeDto dto,
        CancellationToken ct)
    {
        // Access is checked before the configuration is looked up, so an unknown company id and a
        // forbidden one are told apart only for callers with access.
        var currentUser = HttpContext.RequestServices.GetRequiredService<ICurrentUserService>();
        if (!currentUser.HasAccessToCompany(companyId))
            throw new BranoRel.Shared.Exceptions.ForbiddenException("You do not have access to this company.");

        var db = HttpContext.RequestServices.GetRequiredService<IApplicationDbContext>();
        // Tracked so that the changes made by RecordExportOutcome are written by the
        // SaveChangesAsync inside the try below.
        var config = await db.TallySyncConfigurations.FirstOrDefaultAsync(c => c.CompanyId == companyId, ct);
        // Without a configuration nothing is recorded on the config, but the log row below is
        // still attempted.
        if (config is not null)
        {
            config.RecordExportOutcome(dto.Status, dto.ErrorMessage);
        }

        // Best-effort audit log so the connector's latest actions are visible in the Tally Sync Logs viewer.
        try
        {
            // The source is fixed to Connector, and the operation is Export- followed by the DTO's
            // export type. For example, an ExportType of Vouchers gives Export-Vouchers.
            var log = new TallySyncLog(companyId, "Connector", $"Export-{dto.ExportType}");
            // Masters created and vouchers created and altered come from the DTO, and the second
            // count is passed as zero. Status, error text and details JSON are copied as given.
            log.Complete(dto.Status, dto.MastersCreated, 0, dto.VouchersCreated, dto.VouchersAltered, dto.ErrorMessage, dto.DetailsJson);
            db.TallySyncLogs.Add(log);
            // This single save also commits the config change made above, so both are written
            // together. Any exception here, including from the save itself, is swallowed, and the
            // caller still receives success.
            await db.SaveChangesAsync(ct);
        }
        catch { /* logging is best-effort; never break the heartbeat */ }

        // Always reports success once the access check passes, whether or not a configuration or
        // log row was written.
        return Ok(new { success = true });
    }


    /// <summary>
    /// Records a client-triggered direct ODBC sync outcome so
    /// Tally-link Health reflects the LATEST sync result and its coverage participates in
    /// setup-status freshness/blocking.
    /// </summary>
    [HttpPost("record-sync-outcome")]
    [HasPermission("DataImport.Manage")]
    public async Task<IActionResult> RecordSyncOutcome(
        Guid companyId,
        [FromBody] RecordTallySyncOutcomeDto dto,
        CancellationToken ct)
    {
        var currentUser = HttpContext.RequestServices.GetRequiredService<ICurrentUserService>();
        if (!currentUser.HasAccessToCompany(companyId))
            throw new BranoRel.Shared.Exceptions.ForbiddenException("You do not have access to this company.");

        var db = HttpContext.RequestServices.GetRequiredService<IApplicationDbContext>();
        // Tracked so that RecordSyncOutcome and ResetScheduledFailureCount are saved by the
        // SaveChangesAsync below.
        var config = await db.TallySyncConfigurations.FirstOrDefaultAsync(c => c.CompanyId == companyId, ct);
        if (config is not null)
        {
            // Stores the status, the latest master and voucher alter ids, the error text and the
            // details JSON on the configuration. These alter ids are the progress markers that the
            // configuration DTOs expose as LastMasterAlterId and LastVoucherAlterId.
            config.RecordSyncOutcome(dto.Status, dto.LatestMasterAlterId, dto.LatestVoucherAlterId, dto.ErrorMessage, dto.DetailsJson);

            // Any outcome other than Failed clears the scheduled-failure count.
            if (!string.Equals(dto.Status, "Failed", StringComparison.OrdinalIgnoreCase))
                config.ResetScheduledFailureCount();

            // Saved only when a configuration exists. Unlike the export endpoint, no log row is
            // written, and an unknown company still gets success with nothing changed.
            await db.SaveChangesAsync(ct);
        }

        return Ok(new { success = true });
    }

    /// <summary>
    /// Retrieves export statistics and compliance diagnostics for the company.
    /// Verifies mapping status, master readiness, and records alterID progress.
    /// </summary>
    [HttpGet("export-summary")]
    [HasPermission("DataImport.Manage")]
    [ProducesResponseType(typeof(TallyExportSummaryDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<TallyExportSummaryDto>> GetExportSummary(
        Guid companyId,
        CancellationToken ct)
    {
        // Thin pass-through: the query result is returned as-is.
        var summary = await Mediator.Send(
            new GetTallyExportSummaryQuery(companyId), ct);

        return Ok(summary);
    }

    /// <summary>
    /// Retrieves the current Tally Sync configuration for the specified company.
    /// </summary>
    [HttpGet("config")]
    [HasPermission("DataImport.Manage")]
    [ProducesResponseType(typeof(TallySyncConfigurationDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<TallySyncConfigurationDto>> GetConfig(
        Guid companyId,
        CancellationToken ct)
    {
        // The configuration DTO comes from the query. DownloadConnector reuses this same query.
        var config = await Mediator.Send(
            new GetTallySyncConfigQuery(companyId), ct);

        return Ok(config);
    }

    /// <summary>
    /// Updates the Tally Sync preferences (Web XML vs Hot Folder, Server URL, and intervals).
    /// </summary>
    [HttpPut("config")]
    [HasPermission("DataImport.Manage")]
    [ProducesResponseType(typeof(TallySyncConfigurationDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<TallySyncConfigurationDto>> UpdateConfig(
        Guid companyId,
        [FromBody] UpdateTallySyncConfigurationDto dto,
        CancellationToken ct)
    {
        // Validation, the uniqueness check on the Tally company name and persistence all happen in
        // the command's handler; the controller only wraps the body with the route's company id.
        var updated = await Mediator.Send(
            new UpdateTallySyncConfigCommand(companyId, dto), ct);

        return Ok(updated);
    }

    /// <summary>
    /// Tests the connectivity to the local TallyPrime HTTP server,
    /// or checks the hot folder directory permissions and path validity.
    /// </summary>
    [HttpPost("test-connection")]
    [HasPermission("DataImport.Manage")]
    [ProducesResponseType(typeof(TallyConnectionTestResultDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<TallyConnectionTestResultDto>> TestConnection(
        Guid companyId,
        [FromBody] TestTallyConnectionCommand command,
        CancellationToken ct)
    {
        // The command is bound from the request body and sent exactly as received; the route's
        // companyId is not added to it.
        var result = await Mediator.Send(command, ct);
        return Ok(result);
    }

    /// <summary>
    /// Forcefully triggers an immediate sync run (Masters-First -> Ledgers, and Vouchers-After -> GST/Items)
    /// using the configured Tally URL or Hot Folder path.
    /// </summary>
    [HttpPost("sync-now")]
    [HasPermission("DataImport.Manage")]
    [ProducesResponseType(typeof(TallySyncExecutionResultDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<TallySyncExecutionResultDto>> SyncNow(
        Guid companyId,
        [FromQuery] string syncType = "Full",
        [FromQuery] DateTime? fromDate = null,
        [FromQuery] DateTime? toDate = null,
        CancellationToken ct = default)
    {
        // The trigger source is recorded as Manual. syncType defaults to Full, and the date range
        // is optional.
        var result = await Mediator.Send(
            new TriggerTallySyncNowCommand(companyId, "Manual", syncType, fromDate, toDate), ct);

        return Ok(result);
    }

    /// <summary>
    /// Detects and cleans duplicate/double-saved vouchers caused by earlier connector runs.
    /// Surplus copies are soft-deleted; one copy per group is kept.
    ///
    /// dryRun=true (the default) changes nothing and just reports what would be cleaned, so
    /// support teams can preview the impact for a company before asking anyone to re-import.
    /// </summary>
    [HttpPost("cleanup-duplicate-vouchers")]
    [HasPermission("DataImport.Manage")]
    [ProducesResponseType(typeof(DuplicateVoucherCleanupResultDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<DuplicateVoucherCleanupResultDto>> CleanupDuplicateVouchers(
        Guid companyId,
        [FromQuery] bool dryRun = true,
        CancellationToken ct = default)
    {
        // dryRun defaults to true, so a request that omits the flag only reports and changes
        // nothing.
        var result = await Mediator.Send(
            new CleanupDuplicateTallyVouchersCommand(companyId, dryRun), ct);

        return Ok(result);
    }

    /// <summary>
    /// Retrieves the history of Tally Sync logs for the specified company,
    /// containing total items processed, failures, execution duration, and error message details.
    /// </summary>
    [HttpGet("logs")]
    [HasPermission("DataImport.Manage")]
    [ProducesResponseType(typeof(IReadOnlyList<TallySyncLogDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<IReadOnlyList<TallySyncLogDto>>> GetLogs(
        Guid companyId,
        [FromQuery] int limit = 50,
        CancellationToken ct = default)
    {
        // limit defaults to 50 and is handed to the query as given.
        var logs = await Mediator.Send(
            new GetTallySyncLogsQuery(companyId, limit), ct);

        return Ok(logs);
    }

    /// <summary>
    /// Retrieves a comprehensive, matching-focused summary report of the Tally synchronization.
    /// Aggregates Tally totals vs ERP totals, unmatched items, skipped/failed vouchers with reasons, and next recommended actions.
    /// </summary>
    [HttpGet("summary-report")]
    [HasPermission("DataImport.Manage")]
    [ProducesResponseType(typeof(TallySyncSummaryReportDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<TallySyncSummaryReportDto>> GetSummaryReport(
        Guid companyId,
        [FromQuery] Guid? logId = null,
        CancellationToken ct = default)
    {
        // A null logId leaves the choice of which sync log to report on to the query.
        var report = await Mediator.Send(
            new GetTallySyncSummaryReportQuery(companyId, logId), ct);

        return Ok(report);
    }

    /// <summary>
    /// Serves the same report as summary-report, but as a file: plain text when format is txt in
    /// any letter case, and JSON for every other value, including misspelt ones.
    /// </summary>
    [HttpGet("summary-report/download")]
    [HasPermission("DataImport.Manage")]
    public async Task<IActionResult> DownloadSummaryReport(
        Guid companyId,
        [FromQuery] Guid? logId = null,
        [FromQuery] string format = "json",
        CancellationToken ct = default)
    {
        var report = await Mediator.Send(
            new GetTallySyncSummaryReportQuery(companyId, logId), ct);

        // Splitting on the platform's invalid file-name characters and joining the pieces removes
        // those characters, then spaces become underscores. Example where ':' is invalid: 'North:
        // Ltd' splits into 'North' and ' Ltd', joins to 'North Ltd', and becomes 'North_Ltd'.
        var safeName = string.Concat(report.CompanyName.Split(System.IO.Path.GetInvalidFileNameChars())).Replace(" ", "_");
        // UTC timestamp to the second in yyyyMMdd_HHmmss form. Two downloads within the same
        // second therefore get identical names.
        var dateStr = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");

        // The comparison ignores case, so TXT and Txt also select the text form.
        if (string.Equals(format, "txt", StringComparison.OrdinalIgnoreCase))
        {
            // The preformatted text is sent as UTF-8, as the content type declares.
            var bytes = System.Text.Encoding.UTF8.GetBytes(report.FormattedSummaryText);
            return File(bytes, "text/plain; charset=utf-8", $"tally-sync-report-{safeName}-{dateStr}.txt");
        }

        // Any format other than txt falls through to the full JSON report.
        var jsonBytes = System.Text.Encoding.UTF8.GetBytes(report.FullJsonReport);
        return File(jsonBytes, "application/json; charset=utf-8", $"tally-sync-report-{safeName}-{dateStr}.json");
    }

    /// <summary>
    /// Forcefully triggers manual data pushing from ElraTro to the local TallyPrime hot folder.
    /// Executes CRM/Sales -> Tally ERP Masters & Vouchers exports and drops XML files into the configured hot folder path.
    /// </summary>
    [HttpPost("export-to-tally")]
    [HasPermission("DataImport.Manage")]
    [ProducesResponseType(typeof(TallyExportExecutionResultDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<TallyExportExecutionResultDto>> ExportToTally(
        Guid companyId,
        [FromBody] PushToTallyRequestDto dto,
        CancellationToken ct)
    {
        // The request DTO is passed with the route's company id. Writing the files and reporting
        // the outcome happen in the command's handler.
        var result = await Mediator.Send(new PushDataToTallyCommand(companyId, dto), ct);
        return Ok(result);
    }

    /// <summary>
    /// Generates and downloads a ready-to-run auto-configured sync connector (.bat) file.
    /// Double-clicking this file on the Tally PC instantly sets up the local sync engine link.
    /// </summary>
    [HttpGet("download-connector")]
    [HasPermission("DataImport.Manage")]
    public async Task<IActionResult> DownloadConnector(
        Guid companyId,
        CancellationToken ct = default)
    {
        var scheme = Request.Scheme;
        var host = Request.Host.Value;
        // The callback URL written into the script is built from the incoming request's scheme and
        // host, so the script calls back to the address this request arrived on.
        var cloudUrl = $"{scheme}://{host}";

        // The code allows for a null config. The defaults then give a local URL on port 9009 and
        // an empty company name, and an empty name makes the script use the first company the
        // local server reports as open.
        var config = await Mediator.Send(new GetTallySyncConfigQuery(companyId), ct);
        var tallyUrl = config?.TallyServerUrl ?? "http://localhost:9009";
        var companyName = config?.TallyCompanyName ?? string.Empty;

        // The company id is a Guid and is inserted as-is; the three strings are escaped inside the
        // generator. The script stores a per-company state file beside itself. Later runs resume
        // two days before the last verified date, but never before the financial-year start.
        // Vouchers go in seven-day batches, and the request format that last worked is tried
        // first. A batch counts only when the server's counts match what was sent. Failing weeks
        // are split into single days, and the saved date stops before the first unreconciled day.
        var batContent = GenerateConnectorBatContent(cloudUrl, companyId, tallyUrl, companyName);
        // UTF-8 without a byte-order mark keeps the first line exactly as cmd must read it.
        var bytes = System.Text.Encoding.UTF8.GetBytes(batContent);
        // application/octet-stream makes browsers save the script rather than display it, under a
        // fixed file name.
        return File(bytes, "application/octet-stream", "ConnectERP-TallySync.bat");
    }

    /// <summary>
    /// Returns the full path of the first candidate location where fileName exists, or null when
    /// none does. Order matters: folders under the app's base directory are tried first, then the
    /// working directory, then paths that walk up a development tree.
    /// </summary>
    private static string? ResolveConnectorExePath(string fileName)
    {
        // Example with fileName X.exe: the first probe is <base>/downloads/X.exe. If only
        // <cwd>/publish/connector/X.exe exists, the sixth probe finds it and the remaining ones
        // are never tried.
        var candidatePaths = new[]
        {
            // 1. Embedded inside Web API deployment (most robust for production servers)
            System.IO.Path.Combine(AppContext.BaseDirectory, "downloads", fileName),
            System.IO.Path.Combine(AppContext.BaseDirectory, "wwwroot", "downloads", fileName),
            System.IO.Path.Combine(AppContext.BaseDirectory, "publish", "connector", fileName),

            // 2. Relative to Web API working directory
            System.IO.Path.Combine(Directory.GetCurrentDirectory(), "downloads", fileName),
            System.IO.Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "downloads", fileName),
            System.IO.Path.Combine(Directory.GetCurrentDirectory(), "publish", "connector", fileName),

            // 3. Walking up development directory trees (to support direct repo dev environments)
            System.IO.Path.Combine(Directory.GetCurrentDirectory(), "..", "..", "publish", "connector", fileName),
            System.IO.Path.Combine(Directory.GetCurrentDirectory(), "..", "..", "..", "publish", "connector", fileName),
            System.IO.Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "publish", "connector", fileName),
            System.IO.Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "backend", "publish", "connector", fileName),
            System.IO.Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "frontend", "web", "public", "downloads", fileName)
        };

        foreach (var path in candidatePaths)
        {
            try
            {
                // GetFullPath collapses the '..' segments. A path it cannot resolve throws, and
                // the empty catch below skips that candidate instead of failing the download.
                var resolved = System.IO.Path.GetFullPath(path);
                if (System.IO.File.Exists(resolved))
                    return resolved;
            }
            catch { }
        }

        // Null here makes ServeConnectorZip answer 404.
        return null;
    }

    /// <summary>
    /// Sanitizes values that get interpolated into the auto-generated .bat file so a
    /// malicious tenant admin cannot inject arbitrary PowerShell via the Tally URL or company name.
    /// Inside a PowerShell double-quoted string the backtick, double-quote and dollar characters are
    /// escaped, line breaks become spaces, and the typographic double-quote characters below (which
    /// render visually identical to a real double-quote) are replaced with an apostrophe.
    /// </summary>
    private static string EscapePowerShell(string? value)
    {
        // Null and empty both return empty, so a missing company name becomes an empty quoted
        // string in the script.
        if (string.IsNullOrEmpty(value)) return string.Empty;

        // The extra eight characters of capacity absorb a few escapes before the builder has to
        // grow; each escape adds exactly one character.
        var sb = new System.Text.StringBuilder(value.Length + 8);
        foreach (var raw in value)
        {
            switch (raw)
            {
                // The backtick is PowerShell's escape character, so it is doubled. A single
                // backtick would otherwise escape whatever follows, such as the closing quote.
                case '`':
                    sb.Append("``");
                    break;
                // A bare double quote would end the string literal; the backtick-quote pair keeps
                // it as text.
                case '"':
                    sb.Append("`\"");
                    break;
                // Escaping $ stops variable expansion and $( ... ) subexpressions inside the
                // double-quoted string. Example: a$b"c becomes a`$b`"c.
                case '$':
                    sb.Append("`$");
                    break;
                // Line breaks become spaces, so the value stays on its single assignment line.
                case '\n':
                case '\r':
                    sb.Append(' ');
                    break;
                case '“': // “
                case '”': // ”
                case '„': // „
                case '‟': // ‟
                    sb.Append('\'');
                    break;
                // Every other character passes through unchanged. Single quotes need no treatment
                // because they have no special meaning inside a double-quoted string.
                default:
                    sb.Append(raw);
                    break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Path is relative to this controller's company route, e.g. connector-download/ followed by 48
    /// hex characters, so the client must prefix it with the company's tally-sync route.
    /// </summary>
    public sealed record ConnectorDownloadLinkDto(string Path);

    // Short-lived download tokens for the classic tray sync installer. These are addressed in the
    // URL path instead of FromQuery because WebView2/IIS may intentionally omit query strings
    // before application middleware sees them. Tokens are opaque, short-lived and do not expose
    // the tenant JWT to browser history or converted-link logs.
    private static readonly ConcurrentDictionary<string, (string Kind, DateTimeOffset Expires)> ConnectorDownloadTokens = new();
    /// <summary>
    /// Counted from creation. A token is not removed when used, so it works any number of times
    /// until it expires. It is also held only in this process and is lost on restart.
    /// </summary>
    private static readonly TimeSpan ConnectorDownloadTokenLifetime = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Issues a download token for kind sync or tray, in any letter case. Any other kind returns
    /// 400 before a token is made.
    /// </summary>
    [HttpPost("connector-download-link")]
    [HasPermission("DataImport.Manage")]
    public ActionResult<ConnectorDownloadLinkDto> CreateConnectorDownloadLink(Guid companyId, [FromQuery] string kind = "tray")
    {
        if (!string.Equals(kind, "sync", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(kind, "tray", StringComparison.OrdinalIgnoreCase))
        {
            return BadRequest("kind must be 'sync' or 'tray'.");
        }

        var now = DateTimeOffset.UtcNow;
        // Expired tokens are removed only here, each time a link is created. ToList takes a
        // snapshot of the keys first, and TryRemove tolerates another request having removed the
        // same key already.
        foreach (var expired in ConnectorDownloadTokens.Where(t => t.Value.Expires <= now).Select(t => t.Key).ToList())
            ConnectorDownloadTokens.TryRemove(expired, out _);

        // 24 bytes from the cryptographic random generator become 48 lowercase hex characters.
        var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        // The kind is stored in lowercase so that the download action can compare it with "sync"
        // exactly. For example, kind=SYNC is stored as sync.
        ConnectorDownloadTokens[token] = (kind.ToLowerInvariant(), now.Add(ConnectorDownloadTokenLifetime));

        return Ok(new ConnectorDownloadLinkDto($"connector-download/{token}"));
    }

    /// <summary>
    /// Anonymous, because the link may be opened where no bearer token is sent. Holding an
    /// unexpired token from this process's dictionary is the only requirement.
    /// </summary>
    [HttpGet("connector-download/{token}")]
    [AllowAnonymous]
    public Task<IActionResult> DownloadConnectorByToken(Guid companyId, string token, CancellationToken ct)
    {
        // An unknown token and an expired one get the same 404. An expired entry remains until the
        // next link creation removes it.
        if (!ConnectorDownloadTokens.TryGetValue(token, out var link) || link.Expires <= DateTimeOffset.UtcNow)
        {
            return Task.FromResult<IActionResult>(NotFound("This download link has expired - go back to ConnectERP and click Download again."));
        }

        // Any stored kind other than sync serves the tray build. Since only sync and tray are ever
        // stored, that means tray.
        return link.Kind == "sync"
            ? ServeConnectorZip("ConnectERP-TallySync.exe", "ConnectERP-TallySync.zip", ct)
            : ServeConnectorZip("ConnectERP-TallySync-Tray.exe", "ConnectERP-TallySync-Tray.zip", ct);
    }

    /// <summary>
    /// Authenticated route to the same zip the sync token serves, protected by the permission
    /// instead of a token.
    /// </summary>
    [HttpGet("download-exe")]
    [HasPermission("DataImport.Manage")]
    public Task<IActionResult> DownloadConnectorExe(Guid companyId, CancellationToken ct)
        => ServeConnectorZip("ConnectERP-TallySync.exe", "ConnectERP-TallySync.zip", ct);

    /// <summary>
    /// Authenticated route to the tray build's zip, matching what a tray token serves.
    /// </summary>
    [HttpGet("download-tray-exe")]
    [HasPermission("DataImport.Manage")]
    public Task<IActionResult> DownloadTrayConnectorExe(Guid companyId, CancellationToken ct)
        => ServeConnectorZip("ConnectERP-TallySync-Tray.exe", "ConnectERP-TallySync-Tray.zip", ct);

    /// <summary>
    /// A process-wide lock with a single slot: only one request at a time builds a zip, for either
    /// executable.
    /// </summary>
    private static readonly SemaphoreSlim ConnectorZipLock = new(1, 1);

    /// <summary>
    /// Returns a zip containing the named executable. The zip is built once per executable version
    /// and then served from a cache in the temp folder. Missing files give 404, cancellation
    /// propagates, and any other failure becomes a 500 problem response.
    /// </summary>
    private async Task<IActionResult> ServeConnectorZip(string exeFileName, string downloadName, CancellationToken ct)
    {
        var exePath = ResolveConnectorExePath(exeFileName);
        if (exePath is null)
        {
            return NotFound($"{exeFileName} is not currently available for download. Please contact your administrator.");
        }

        try
        {
            var exeInfo = new System.IO.FileInfo(exePath);
            // A cache folder under the system temp path, shared by every request in the process.
            // CreateDirectory does nothing when the folder already exists.
            var cacheDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ElraTro-connector-zips");
            Directory.CreateDirectory(cacheDir);
            // The cache key is the executable's size plus its last-write ticks, so replacing the
            // executable changes the zip name and forces a rebuild. Example: a 2,000,000-byte
            // executable gives <stem>-2000000-<ticks>.zip.
            var stamp = $"{exeInfo.Length}-{exeInfo.LastWriteTimeUtc.Ticks}";
            var zipPath = System.IO.Path.Combine(
                cacheDir,
                $"{System.IO.Path.GetFileNameWithoutExtension(exeFileName)}-{stamp}.zip");

            // Double-checked: the unlocked check keeps cache hits free of the lock. The second
            // check inside the lock stops a waiting request from rebuilding a zip that another
            // request has just finished.
            if (!System.IO.File.Exists(zipPath))
            {
                // Waiting honours cancellation. It sits before the try, so a cancelled wait never
                // reaches the finally that releases the lock, and the lock is only released when
                // it was taken.
                await ConnectorZipLock.WaitAsync(ct);
                try
                {
                    if (!System.IO.File.Exists(zipPath))
                    {
                        // Writing under a unique temporary name means a half-written zip never
                        // appears under zipPath, where the existence checks would accept it.
                        var tempPath = zipPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                        try
                        {
                            // FileShare.None keeps other handles off the temp file while it is
                            // written. Both streams use an 81920-byte buffer with asynchronous
                            // I/O.
                            await using (var zipStream = new System.IO.FileStream(
                                tempPath, System.IO.FileMode.Create, System.IO.FileAccess.Write,
                                System.IO.FileShare.None, 81920, useAsync: true))
                            {
                                // The archive is disposed before the outer file stream, which
                                // finishes writing the zip's central directory into the stream;
                                // the file stream's disposal then flushes everything before the
                                // move.
                                using (var archive = new System.IO.Compression.ZipArchive(zipStream, System.IO.Compression.ZipArchiveMode.Create))
                                {
                                    // Fastest compression trades zip size for build time. The
                                    // entry carries the plain executable name, so unzipping yields
                                    // it directly.
                                    var entry = archive.CreateEntry(exeFileName, System.IO.Compression.CompressionLevel.Fastest);
                                    await using var entryStream = entry.Open();
                                    // ReadWrite sharing lets the copy proceed even while another
                                    // process holds the executable open for writing.
                                    await using var fileStream = new System.IO.FileStream(
                                        exePath, System.IO.FileMode.Open, System.IO.FileAccess.Read,
                                        System.IO.FileShare.ReadWrite, 81920, useAsync: true);
                                    await fileStream.CopyToAsync(entryStream, ct);
                                }
                            }

                            // overwrite: true lets the move succeed even if a file with that name
                            // appeared in the meantime. From here on, the existence checks find
                            // zipPath.
                            System.IO.File.Move(tempPath, zipPath, overwrite: true);
                        }
                        finally
                        {
                            try
                            {
                                // Runs on failure as well. It deletes the temp file if the move
                                // did not happen, and errors here are ignored so they cannot
                                // replace the original exception.
                                if (System.IO.File.Exists(tempPath)) System.IO.File.Delete(tempPath);
                            }
                            catch { }
                        }

                        // Runs only after a fresh build. Older zips of the same executable,
                        // sharing the stem but with a different stamp, are deleted.
                        foreach (var stale in Directory.GetFiles(cacheDir, System.IO.Path.GetFileNameWithoutExtension(exeFileName) + "-*.zip"))
                        {
                            // The comparison ignores case, so the zip just built is never deleted
                            // even when the path's letter case differs.
                            if (!string.Equals(stale, zipPath, StringComparison.OrdinalIgnoreCase))
                            {
                                // A zip that cannot be deleted stays behind and is attempted again
                                // after the next rebuild.
                                try { System.IO.File.Delete(stale); } catch { }
                            }
                        }
                    }
                }
                finally
                {
                    // Released in finally, so an exception during the build cannot leave later
                    // requests waiting forever.
                    ConnectorZipLock.Release();
                }
            }

            // Streams the zip from disk. Range processing lets clients resume or fetch partial
            // downloads.
            return PhysicalFile(zipPath, "application/zip", downloadName, enableRangeProcessing: true);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than turned into a 500 problem response.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure, such as an unwritable temp folder, becomes a 500 problem response
            // carrying the exception message.
            return Problem(ex.Message, statusCode: StatusCodes.Status500InternalServerError, title: "Could not prepare the sync connector download");
        }
    }

    /// <summary>
    /// Generates the PowerShell launcher embedded in the `.bat` connector.
    /// </summary>
    private static string GenerateConnectorBatContent(string cloudUrl, Guid companyId, string tallyUrl, string companyName)
    {
        // Sanitize every value that is spliced into the auto-generated PowerShell launcher so a
        // tenant admin cannot inject arbitrary commands through GET /tally-sync/download-connector.
        // Inside the embedded double-quoted strings the escape-relevant characters are escaped;
        // typographic quotes are replaced with a normal apostrophe.
        cloudUrl = EscapePowerShell(cloudUrl);
        tallyUrl = EscapePowerShell(tallyUrl);
        // An empty company name stays empty after escaping, and the script then falls back to the
        // first company the local server reports as open.
        companyName = EscapePowerShell(companyName);

        // A batch and PowerShell hybrid. cmd treats the first line as a line that does nothing and
        // runs the batch lines, which start PowerShell on this same file and then exit /b before
        // the script body. PowerShell reads everything from <# to #> as a block comment. In this
        // C# verbatim interpolated string, doubled quotes emit one quote and doubled braces emit
        // literal braces. The script probes the local server, signs in, picks the company and date
        // range after confirmation, then uploads masters and verified voucher batches.
        return $@"<# :
@echo off
setlocal
title ConnectERP - Local Tally to Cloud Sync Connector
color 0B
powershell -ExecutionPolicy Bypass -NoProfile -Command ""Invoke-Expression (Get-Content -Path '%~f0' -Raw)""
if %ERRORLEVEL% neq 0 (
    echo.
    echo [ERROR] Sync script exited with error code %ERRORLEVEL%
    pause
)
exit /b %ERRORLEVEL%
#>

# =====================================================================
# ConnectERP PRO - Local Tally to Cloud Database Sync Connector
# =====================================================================

$CloudServerUrl = ""{cloudUrl}""
$TallyUrl = ""{tallyUrl}""
$DefaultCompanyId = ""{companyId}""
$PreselectedCompanyName = ""{companyName}""

$ErrorActionPreference = ""Stop""

function Write-Banner {{
    Clear-Host
    Write-Host ""================================================================="" -ForegroundColor Cyan
    Write-Host ""       ConnectERP PRO - Local Tally to Cloud Sync Connector      "" -ForegroundColor Yellow
    Write-Host ""================================================================="" -ForegroundColor Cyan
    Write-Host "" Cloud Server : $CloudServerUrl"" -ForegroundColor Gray
    Write-Host "" Local Tally  : $TallyUrl"" -ForegroundColor Gray
    Write-Host "" Target Comp  : $PreselectedCompanyName ($DefaultCompanyId)"" -ForegroundColor Gray
    Write-Host ""================================================================="" -ForegroundColor Cyan
    Write-Host """"
}}

Write-Banner

# 1. Check Local Tally Connection
Write-Host ""[1/5] Checking connection to Local Tally at $TallyUrl..."" -ForegroundColor Green

$probeXml = @""
<ENVELOPE>
  <HEADER>
    <VERSION>1</VERSION>
    <TALLYREQUEST>Export</TALLYREQUEST>
    <TYPE>Collection</TYPE>
    <ID>List of Open Companies</ID>
  </HEADER>
  <BODY>
    <DESC>
      <STATICVARIABLES>
        <SVEXPORTFORMAT>`$`$SysName:XML</SVEXPORTFORMAT>
      </STATICVARIABLES>
      <TDL>
        <TDLMESSAGE>
          <COLLECTION NAME=""List of Open Companies"">
            <TYPE>Company</TYPE>
            <FETCH>NAME, BASICCOMPANYNAME, STARTINGFROM, BOOKSFROM, ENDINGAT, LASTVOUCHERDATE</FETCH>
          </COLLECTION>
        </TDLMESSAGE>
      </TDL>
    </DESC>
  </BODY>
</ENVELOPE>
""@

$TallyCompanyName = $PreselectedCompanyName

try {{
    $tallyReq = [System.Net.HttpWebRequest]::Create($TallyUrl)
    $tallyReq.Method = ""POST""
    $tallyReq.ContentType = ""text/xml;charset=utf-8""
    $tallyReq.Timeout = 6000
    
    $bytes = [System.Text.Encoding]::UTF8.GetBytes($probeXml)
    $tallyReq.ContentLength = $bytes.Length
    $stream = $tallyReq.GetRequestStream()
    $stream.Write($bytes, 0, $bytes.Length)
    $stream.Close()
    
    $resp = $tallyReq.GetResponse()
    $reader = New-Object System.IO.StreamReader($resp.GetResponseStream(), [System.Text.Encoding]::UTF8)
    $tallyXml = $reader.ReadToEnd()
    $reader.Close()
    $resp.Close()
    
    $openCompanies = @()
    $matches = [System.Text.RegularExpressions.Regex]::Matches($tallyXml, '<(?:NAME|BASICCOMPANYNAME)>([^<]+)</(?:NAME|BASICCOMPANYNAME)>', [System.Text.RegularExpressions.RegexOptions]::IgnoreCase)
    foreach ($m in $matches) {{
        $cName = $m.Groups[1].Value.Trim()
        if ($cName -and -not $openCompanies.Contains($cName) -and $cName -ne '$$SysName:XML') {{
            $openCompanies += $cName
        }}
    }}
    
    $tallyStartingFrom = """"
    $sfMatch = [System.Text.RegularExpressions.Regex]::Match($tallyXml, '<STARTINGFROM>(\d{{8}})</STARTINGFROM>', [System.Text.RegularExpressions.RegexOptions]::IgnoreCase)
    if ($sfMatch.Success) {{
        $tallyStartingFrom = $sfMatch.Groups[1].Value
    }}
    
    if ($openCompanies.Count -gt 0) {{
        Write-Host ""  [OK] Local Tally is connected! Active company: $($openCompanies -join ', ')"" -ForegroundColor Green
        if (-not $TallyCompanyName) {{
            $TallyCompanyName = $openCompanies[0]
        }}
    }} else {{
        Write-Host ""  [OK] Local Tally server is reachable on port 9009."" -ForegroundColor Green
    }}
}} catch {{
    Write-Host ""  [ERROR] Cannot connect to Local Tally at $TallyUrl"" -ForegroundColor Red
    Write-Host ""  Reason: $($_.Exception.Message)"" -ForegroundColor Yellow
    Write-Host """"
    Write-Host ""  Troubleshooting Steps:"" -ForegroundColor Cyan
    Write-Host ""  1. Ensure TallyPrime / Tally.ERP 9 is running on this computer.""
    Write-Host ""  2. In Tally, press F1 (Help) -> Settings -> Connectivity.""
    Write-Host ""  3. Set 'Client/Server Configuration' -> TallyPrime is acting as: 'Both' or 'Server'.""
    Write-Host ""  4. Set 'Port' to 9009 and restart Tally.""
    Write-Host """"
    Read-Host ""Press Enter to exit...""
    exit 1
}}

# 2. Authenticate with Cloud ElraTro
Write-Host ""`n[2/5] Authenticating with ConnectERP Cloud ($CloudServerUrl)..."" -ForegroundColor Green

$Email = Read-Host ""Enter your ConnectERP Email / Username""
$PasswordSecure = Read-Host ""Enter your ConnectERP Password"" -AsSecureString
$BSTR = [System.Runtime.InteropServices.Marshal]::SecureStringToBSTR($PasswordSecure)
$Password = [System.Runtime.InteropServices.Marshal]::PtrToStringAuto($BSTR)

$loginPayload = @{{
    email = $Email
    password = $Password
}} | ConvertTo-Json

try {{
    $loginResp = Invoke-RestMethod -Uri ""$CloudServerUrl/api/v1/auth/login"" -Method POST -Body $loginPayload -ContentType ""application/json"" -UseBasicParsing
    $token = $loginResp.accessToken
    Write-Host ""  [OK] Successfully logged in as $($loginResp.fullName) ($($loginResp.email))"" -ForegroundColor Green
}} catch {{
    Write-Host ""  [ERROR] Login failed: $($_.Exception.Message)"" -ForegroundColor Red
    Read-Host ""Press Enter to exit...""
    exit 1
}}

$headers = @{{
    ""Authorization"" = ""Bearer $token""
    ""X-Connector-Run"" = ""True""
}}

$CompanyId = ""$DefaultCompanyId""
if (-not $CompanyId) {{
    Write-Host ""`n[3/5] Fetching accessible companies from Cloud..."" -ForegroundColor Green
    $companiesResp = Invoke-RestMethod -Uri ""$CloudServerUrl/api/v1/companies"" -Method GET -Headers $headers -UseBasicParsing
    $companies = if ($companiesResp.items) {{ $companiesResp.items }} else {{ $companiesResp }}
    if ($companies.Count -eq 1) {{
        $CompanyId = $companies[0].id
        Write-Host ""  -> Selected Company: $($companies[0].name) ($CompanyId)"" -ForegroundColor Cyan
    }} else {{
        for ($i = 0; $i -lt $companies.Count; $i++) {{
            Write-Host ""  [$($i+1)] $($companies[$i].name) ($($companies[$i].id))""
        }}
        $choice = Read-Host ""Select Company [1-$($companies.Count)]""
        $idx = [int]$choice - 1
        $CompanyId = $companies[$idx].id
    }}
}} else {{
    Write-Host ""`n[3/5] Target Company ID: $CompanyId"" -ForegroundColor Green
}}

# Fetch Target Company Profile and determine FY Start Date
$targetCompany = $null
$targetCompanyName = $PreselectedCompanyName
try {{
    $targetCompany = Invoke-RestMethod -Uri ""$CloudServerUrl/api/v1/companies/$CompanyId"" -Method GET -Headers $headers -UseBasicParsing
    if ($targetCompany.name) {{ $targetCompanyName = $targetCompany.name }}
}} catch {{ }}

$fyStartDate = $null
if ($targetCompany -and $targetCompany.currentFinancialYearFrom) {{
    try {{
        $fyStartDate = [DateTime]::Parse($targetCompany.currentFinancialYearFrom)
        if ($targetCompany.booksBeginningFrom) {{
            $booksDate = [DateTime]::Parse($targetCompany.booksBeginningFrom)
            if ($booksDate -lt $fyStartDate) {{ $fyStartDate = $booksDate }}
        }}
    }} catch {{ }}
}}
if (-not $fyStartDate -and $tallyStartingFrom) {{
    try {{
        $fyStartDate = [DateTime]::ParseExact($tallyStartingFrom, ""yyyyMMdd"", [System.Globalization.CultureInfo]::InvariantCulture)
    }} catch {{ }}
}}
if (-not $fyStartDate) {{
    $now = Get-Date
    $fyYear = if ($now.Month -ge 4) {{ $now.Year }} else {{ $now.Year - 1 }}
    $fyStartDate = Get-Date -Year $fyYear -Month 4 -Day 1 -Hour 0 -Minute 0 -Second 0
}}

$stateFile = Join-Path $PSScriptRoot ""tally_sync_state_$($CompanyId).json""
$isIncremental = $false

if (Test-Path $stateFile) {{
    try {{
        $stateJson = Get-Content $stateFile -Raw | ConvertFrom-Json
        if ($stateJson.LastSyncDate) {{
            $lastDt = [DateTime]::Parse($stateJson.LastSyncDate)
            $syncFromDate = $lastDt.AddDays(-2)
            if ($syncFromDate -lt $fyStartDate) {{ $syncFromDate = $fyStartDate }}
            $isIncremental = $true
            Write-Host ""  [INCREMENTAL SYNC] Syncing recent changes from $($syncFromDate.ToString('dd-MMM-yyyy')) (Last sync: $($stateJson.LastSyncTimestamp))"" -ForegroundColor Cyan
        }}
    }} catch {{
        $syncFromDate = $fyStartDate
    }}
}} else {{
    $syncFromDate = $fyStartDate
}}

$syncToDate = Get-Date

$fromYmd = $syncFromDate.ToString(""yyyyMMdd"")
$toYmd = $syncToDate.ToString(""yyyyMMdd"")
$fromTallyStr = $syncFromDate.ToString(""d-MMM-yyyy"")
$toTallyStr = $syncToDate.ToString(""d-MMM-yyyy"")
$fromDisplay = $syncFromDate.ToString(""dd-MMM-yyyy"")
$toDisplay = $syncToDate.ToString(""dd-MMM-yyyy"")

# 3b. Confirm Company Name and Financial Year Date Range before proceeding
Write-Host """"
Write-Host ""================================================================="" -ForegroundColor Cyan
Write-Host ""  DATA PULL & COMPANY CONFIRMATION                               "" -ForegroundColor Yellow
Write-Host ""================================================================="" -ForegroundColor Cyan
Write-Host ""  Target Cloud Company : $targetCompanyName ($CompanyId)"" -ForegroundColor Green
Write-Host ""  Local Tally Company  : $(if ($TallyCompanyName) {{ $TallyCompanyName }} else {{ '(Active open company in Tally)' }})"" -ForegroundColor Green
Write-Host ""  Import Date Range    : $fromDisplay to $toDisplay $(if ($isIncremental) {{ '(Smart Incremental - Fast)' }} else {{ '(Full Financial Year)' }})"" -ForegroundColor Yellow
Write-Host ""  Import Scope         : All Masters (Ledgers, Groups, Items) + All Vouchers"" -ForegroundColor Cyan
Write-Host ""================================================================="" -ForegroundColor Cyan
Write-Host """"
$confirm = Read-Host ""  Type YES (or Y) to confirm and start data pull, or press Enter to cancel""
if ($confirm -ne ""YES"" -and $confirm -ne ""Y"" -and $confirm -ne ""yes"" -and $confirm -ne ""y"") {{
    Write-Host ""  Sync cancelled by user."" -ForegroundColor Yellow
    Read-Host ""Press Enter to exit...""
    exit 0
}}
Write-Host ""  [OK] Confirmed! Starting data extraction from $fromDisplay to $toDisplay..."" -ForegroundColor Green
Write-Host """"

# 4. Pull Masters XML from Local Tally and Upload to Cloud
Write-Host ""`n[4/5] Pulling Masters from Local Tally & Uploading to Cloud Database..."" -ForegroundColor Green

$companyTag = if ($TallyCompanyName) {{ ""<SVCURRENTCOMPANY>$([System.Security.SecurityElement]::Escape($TallyCompanyName))</SVCURRENTCOMPANY>"" }} else {{ """" }}

$mastersXmlQuery = @""
<ENVELOPE>
  <HEADER>
    <TALLYREQUEST>Export Data</TALLYREQUEST>
  </HEADER>
  <BODY>
    <EXPORTDATA>
      <REQUESTDESC>
        <REPORTNAME>List of Accounts</REPORTNAME>
        <STATICVARIABLES>
          <SVEXPORTFORMAT>`$`$SysName:XML</SVEXPORTFORMAT>
          <ACCOUNTTYPE>All Masters</ACCOUNTTYPE>
          $companyTag
        </STATICVARIABLES>
      </REQUESTDESC>
    </EXPORTDATA>
  </BODY>
</ENVELOPE>
""@

$tempMastersPath = [System.IO.Path]::Combine([System.IO.Path]::GetTempPath(), ""tally_masters_$([System.Guid]::NewGuid().ToString('N')).xml"")

try {{
    Write-Host ""  -> Exporting all Masters (Ledgers, Groups, Stock Items, Units)..."" -ForegroundColor Gray
    $tallyReq = [System.Net.HttpWebRequest]::Create($TallyUrl)
    $tallyReq.Method = ""POST""
    $tallyReq.ContentType = ""text/xml;charset=utf-8""
    $tallyReq.Timeout = 120000
    
    $bytes = [System.Text.Encoding]::UTF8.GetBytes($mastersXmlQuery)
    $tallyReq.ContentLength = $bytes.Length
    $stream = $tallyReq.GetRequestStream()
    $stream.Write($bytes, 0, $bytes.Length)
    $stream.Close()
    
    $resp = $tallyReq.GetResponse()
    $respStream = $resp.GetResponseStream()
    $fs = New-Object System.IO.FileStream($tempMastersPath, [System.IO.FileMode]::Create)
    $respStream.CopyTo($fs)
    $fs.Close()
    $respStream.Close()
    $resp.Close()
    
    $fileInfo = Get-Item $tempMastersPath
    Write-Host ""  -> Masters XML Exported ($([Math]::Round($fileInfo.Length / 1024, 2)) KB). Uploading to Cloud..."" -ForegroundColor Gray
    
    $boundary = [System.Guid]::NewGuid().ToString()
    $uri = ""$CloudServerUrl/api/v1/companies/$CompanyId/tally-import/masters""
    $LF = ""`r`n""
    $body = (
        ""--$boundary$LF"" +
        ""Content-Disposition: form-data; name=`""file`""; filename=`""masters.xml`""$LF"" +
        ""Content-Type: application/xml$LF$LF"" +
        [System.IO.File]::ReadAllText($tempMastersPath) + ""$LF"" +
        ""--$boundary--$LF""
    )
    
    $mastersResult = Invoke-RestMethod -Uri $uri -Method POST -Headers $headers -Body $body -ContentType ""multipart/form-data; boundary=$boundary"" -UseBasicParsing
    
    Write-Host ""  [SUCCESS] Masters Sync Complete:"" -ForegroundColor Green
    Write-Host ""    • Account Groups Created/Updated : $($mastersResult.groupsCreated)"" -ForegroundColor Cyan
    Write-Host ""    • Ledgers Created/Updated        : $($mastersResult.ledgersCreated)"" -ForegroundColor Cyan
    Write-Host ""    • Stock Items Created/Updated    : $($mastersResult.stockItemsCreated)"" -ForegroundColor Cyan
    Write-Host ""    • Units Created/Updated          : $($mastersResult.unitsCreated)"" -ForegroundColor Cyan
    Write-Host ""    • Voucher Types Created/Updated  : $($mastersResult.voucherTypesCreated)"" -ForegroundColor Cyan
}} catch {{
    Write-Host ""  [WARN] Masters sync warning: $($_.Exception.Message)"" -ForegroundColor Yellow
}} finally {{
    if (Test-Path $tempMastersPath) {{ Remove-Item $tempMastersPath -Force -ErrorAction SilentlyContinue }}
}}

# 5. Pull Vouchers XML from Local Tally and Upload to Cloud
function Get-CalendarWeekBatches($fromDate, $toDate) {{
    $batches = @()
    $cur = $fromDate.Date
    $target = $toDate.Date
    if ($target -lt $cur) {{ $target = $cur }}

    while ($cur -le $target) {{
        $batchEnd = $cur.AddDays(6)
        if ($batchEnd -gt $target) {{ $batchEnd = $target }}
        $batches += [PSCustomObject]@{{ From = $cur; To = $batchEnd }}
        $cur = $batchEnd.AddDays(1)
    }}
    return $batches
}}

function Format-TallyDateStr($s) {{
    try {{
        return [DateTime]::ParseExact($s, ""yyyyMMdd"", [System.Globalization.CultureInfo]::InvariantCulture).ToString(""dd-MMM-yyyy"")
    }} catch {{
        return $s
    }}
}}

$batches = New-Object 'System.Collections.Generic.List[object]'
$batches.AddRange([object[]]@(Get-CalendarWeekBatches $syncFromDate $syncToDate))
$totalBatches = $batches.Count

if ($totalBatches -gt 1) {{
    Write-Host ""`n[5/5] Pulling Vouchers ($fromDisplay to $toDisplay) in $totalBatches Weekly Batches (fast & timeout-free)..."" -ForegroundColor Green
}} else {{
    Write-Host ""`n[5/5] Pulling Vouchers ($fromDisplay to $toDisplay) from Local Tally & Uploading..."" -ForegroundColor Green
}}

# ---- Reliability helpers: every batch is only ""done"" once ConnectERP has PROVEN it holds what Tally sent ----
function Get-RetryPause([int]$attempt) {{
    $scale = 1.0
    if ($env:CONNECTERP_RETRY_SCALE) {{ $scale = [double]$env:CONNECTERP_RETRY_SCALE }}
    return [int]([Math]::Min(30, 2 * $attempt * $attempt) * 1000 * $scale)
}}

function Invoke-CloudRelogin {{
    try {{
        $lp = @{{ email = $Email; password = $Password }} | ConvertTo-Json
        $lr = Invoke-RestMethod -Uri ""$CloudServerUrl/api/v1/auth/login"" -Method POST -Body $lp -ContentType ""application/json"" -UseBasicParsing
        $script:headers = @{{ ""Authorization"" = ""Bearer $($lr.accessToken)""; ""X-Connector-Run"" = ""True"" }}
        Write-Host ""     [CLOUD] Signed in again."" -ForegroundColor DarkGray
    }} catch {{
        Write-Host ""     [CLOUD] Could not sign in again: $($_.Exception.Message)"" -ForegroundColor Yellow
    }}
}}

# Uploads one voucher XML. Connection problems / timeouts / 5xx gateway errors are retried (with a fresh login on 401).
# Returns Ok, Response, Error, Retryable (false = the payload itself is the problem) and ServerAnswered.
function Send-VoucherXmlToCloud([string]$xmlText, [int]$localCount) {{
    $uri = ""$CloudServerUrl/api/v1/companies/$CompanyId/tally-import/vouchers""
    $out = [PSCustomObject]@{{ Ok = $false; Retryable = $true; ServerAnswered = $false; Error = """"; Response = $null }}
    $lastCode = 0
    $connectionLevel = $false
    for ($attempt = 1; $attempt -le 4; $attempt++) {{
        $boundary = [System.Guid]::NewGuid().ToString()
        $LF = ""`r`n""
        $bodyText = ""--$boundary$LF"" + ""Content-Disposition: form-data; name=`""file`""; filename=`""vouchers.xml`""$LF"" + ""Content-Type: application/xml$LF$LF"" + $xmlText + ""$LF"" + ""--$boundary--$LF""
        $bodyBytes = [System.Text.Encoding]::UTF8.GetBytes($bodyText)
        try {{
            $r = Invoke-RestMethod -Uri $uri -Method POST -Headers $headers -Body $bodyBytes -ContentType ""multipart/form-data; boundary=$boundary"" -UseBasicParsing -TimeoutSec 600
            $out.Ok = $true
            $out.Response = $r
            $out.ServerAnswered = $true
            return $out
        }} catch {{
            $code = 0
            try {{ $code = [int]$_.Exception.Response.StatusCode }} catch {{ $code = 0 }}
            $detail = $_.Exception.Message
            if ($_.ErrorDetails -and $_.ErrorDetails.Message) {{ $detail = ""$detail - $($_.ErrorDetails.Message)"" }}
            $detail = ($detail -replace '\s+', ' ')
            if ($detail.Length -gt 300) {{ $detail = $detail.Substring(0, 300) + ""..."" }}
            $lastCode = $code
            $out.Error = if ($code -gt 0) {{ ""HTTP $code $detail"" }} else {{ $detail }}
            if ($code -eq 401) {{
                $connectionLevel = $true
                Invoke-CloudRelogin
            }} elseif ($code -eq 403 -or $code -eq 404) {{
                throw ""ConnectERP refused the upload ($($out.Error)). Check that this account may import data and that the right company is selected.""
            }} elseif ($code -ge 400 -and $code -lt 500 -and $code -ne 408 -and $code -ne 429) {{
                # The server answered and rejected THIS payload - sending it again unchanged cannot help.
                $out.Retryable = $false
                $out.ServerAnswered = $true
                return $out
            }} else {{
                if ($code -eq 0 -or $code -eq 408 -or $code -eq 429 -or $code -eq 502 -or $code -eq 503 -or $code -eq 504) {{ $connectionLevel = $true }}
            }}
        }}
        if ($attempt -lt 4) {{
            Write-Host ""     [CLOUD] $($out.Error). Re-establishing connection (attempt $($attempt + 1)/4)..."" -ForegroundColor Yellow
            Start-Sleep -Milliseconds (Get-RetryPause $attempt)
        }}
    }}
    if (-not $connectionLevel) {{
        # Every failure was an internal error (HTTP 500): ConnectERP is reachable, this payload is what breaks it.
        $out.Retryable = $false
        $out.ServerAnswered = $true
    }}
    return $out
}}

# Decides whether ConnectERP's answer PROVES the batch is fully in the database.
function Get-VoucherBatchVerdict($resp, [int]$localCount) {{
    $v = [PSCustomObject]@{{ Ok = $true; Reason = """" }}
    if ($null -eq $resp.vouchersFound) {{ return $v }}   # older server: cannot confirm each voucher
    $found = [int]$resp.vouchersFound
    $created = [int]$resp.vouchersCreated
    $already = [int]$resp.vouchersAlreadyImported
    $rejected = [int]$resp.vouchersRejected
    $ignored = [int]$resp.vouchersIgnoredEmpty   # empty placeholder <VOUCHER> elements Tally adds to every export
    if ($resp.batchComplete -eq $false) {{
        $v.Ok = $false; $v.Reason = ""ConnectERP could not read the whole batch ($($resp.incompleteReason))""
    }} elseif ($found -ne $localCount) {{
        $v.Ok = $false; $v.Reason = ""count mismatch - Tally sent $localCount voucher(s) but ConnectERP received $found""
    }} elseif ($rejected -gt 0) {{
        $v.Ok = $false; $v.Reason = ""ConnectERP rejected $rejected of $localCount voucher(s)""
    }} elseif (($created + $already + $ignored) -ne $found) {{
        $v.Ok = $false; $v.Reason = ""ConnectERP accounted for $($created + $already + $ignored) of $found voucher(s)""
    }}
    return $v
}}

$unresolved = @()
$verifiedInErp = 0
$tallyFailures = 0
$cloudFailures = 0
$stopSync = $false
$syncHadIssues = $false

$totalVouchersCreated = 0
$totalVouchersSkipped = 0
$allSkippedVouchers = @()
$activeStrategyIndex = 0
$tempVouchersPath = [System.IO.Path]::Combine([System.IO.Path]::GetTempPath(), ""tally_vouchers_$([System.Guid]::NewGuid().ToString('N')).xml"")

try {{
    for ($bIdx = 0; $bIdx -lt $batches.Count; $bIdx++) {{
        $batch = $batches[$bIdx]
        $bFromYmd = $batch.From.ToString(""yyyyMMdd"")
        $bToYmd = $batch.To.ToString(""yyyyMMdd"")
        $bFromDisplay = $batch.From.ToString(""dd-MMM-yyyy"")
        $bToDisplay = $batch.To.ToString(""dd-MMM-yyyy"")
        $bFromTallyStr = $batch.From.ToString(""d-MMM-yyyy"")
        $bToTallyStr = $batch.To.ToString(""d-MMM-yyyy"")

        Write-Host ""`n  -> [Batch $($bIdx + 1)/$totalBatches] Extracting Vouchers for $bFromDisplay to $bToDisplay..."" -ForegroundColor Cyan

        $candidates = @(
            @{{
                Label = ""TDL Collection (VchRangeFilter: ##SVFromDate)""
                Xml = @""
<ENVELOPE>
  <HEADER>
    <VERSION>1</VERSION>
    <TALLYREQUEST>Export</TALLYREQUEST>
    <TYPE>Collection</TYPE>
    <ID>AllVouchersDateFiltered</ID>
  </HEADER>
  <BODY>
    <DESC>
      <STATICVARIABLES>
        <SVEXPORTFORMAT>`$`$SysName:XML</SVEXPORTFORMAT>
        $companyTag
        <SVFROMDATE TYPE=""Date"">$bFromYmd</SVFROMDATE>
        <SVTODATE TYPE=""Date"">$bToYmd</SVTODATE>
      </STATICVARIABLES>
      <TDL>
        <TDLMESSAGE>
          <COLLECTION NAME=""AllVouchersDateFiltered"">
            <TYPE>Voucher</TYPE>
            <BELONGSTO>Yes</BELONGSTO>
            <FETCH>GUID, REMOTEID, MASTERID, ALTERID, VOUCHERNUMBER, VOUCHERTYPENAME, DATE, REFERENCEDATE, REFERENCE, NARRATION, PARTYLEDGERNAME, PARTYNAME, PERSISTEDVIEW, *</FETCH>
            <FETCH>ALLLEDGERENTRIES.*, ALLINVENTORYENTRIES.*, INVENTORYENTRIESIN.*, INVENTORYENTRIESOUT.*, LEDGERENTRIES.*, ALLINVENTORYALLOCATIONS.*, BATCHALLOCATIONS.*, ADDRESS.*, BASICBUYERADDRESS.*</FETCH>
            <FILTER>VchRangeFilter</FILTER>
          </COLLECTION>
          <SYSTEM TYPE=""Formulae"" NAME=""VchRangeFilter"">(`$Date &gt;= ##SVFromDate) AND (`$Date &lt;= ##SVToDate)</SYSTEM>
        </TDLMESSAGE>
      </TDL>
    </DESC>
  </BODY>
</ENVELOPE>
""@
            }},
            @{{
                Label = ""TDL Collection (LiteralDateFilter: `$`$Date)""
                Xml = @""
<ENVELOPE>
  <HEADER>
    <VERSION>1</VERSION>
    <TALLYREQUEST>Export</TALLYREQUEST>
    <TYPE>Collection</TYPE>
    <ID>AllVouchersLiteralDateFiltered</ID>
  </HEADER>
  <BODY>
    <DESC>
      <STATICVARIABLES>
        <SVEXPORTFORMAT>`$`$SysName:XML</SVEXPORTFORMAT>
        $companyTag
        <SVFROMDATE TYPE=""Date"">$bFromYmd</SVFROMDATE>
        <SVTODATE TYPE=""Date"">$bToYmd</SVTODATE>
      </STATICVARIABLES>
      <TDL>
        <TDLMESSAGE>
          <COLLECTION NAME=""AllVouchersLiteralDateFiltered"">
            <TYPE>Voucher</TYPE>
            <BELONGSTO>Yes</BELONGSTO>
            <FETCH>GUID, REMOTEID, MASTERID, ALTERID, VOUCHERNUMBER, VOUCHERTYPENAME, DATE, REFERENCEDATE, REFERENCE, NARRATION, PARTYLEDGERNAME, PARTYNAME, PERSISTEDVIEW, *</FETCH>
            <FETCH>ALLLEDGERENTRIES.*, ALLINVENTORYENTRIES.*, INVENTORYENTRIESIN.*, INVENTORYENTRIESOUT.*, LEDGERENTRIES.*, ALLINVENTORYALLOCATIONS.*, BATCHALLOCATIONS.*, ADDRESS.*, BASICBUYERADDRESS.*</FETCH>
            <FILTER>VchLiteralFilter</FILTER>
          </COLLECTION>
          <SYSTEM TYPE=""Formulae"" NAME=""VchLiteralFilter"">(`$Date &gt;= `$`$Date:""$bFromYmd"") AND (`$Date &lt;= `$`$Date:""$bToYmd"")</SYSTEM>
        </TDLMESSAGE>
      </TDL>
    </DESC>
  </BODY>
</ENVELOPE>
""@
            }},
            @{{
                Label = ""TDL Collection (BelongsTo: Yes)""
                Xml = @""
<ENVELOPE>
  <HEADER>
    <VERSION>1</VERSION>
    <TALLYREQUEST>Export</TALLYREQUEST>
    <TYPE>Collection</TYPE>
    <ID>AllVouchersBelongsTo</ID>
  </HEADER>
  <BODY>
    <DESC>
      <STATICVARIABLES>
        <SVEXPORTFORMAT>`$`$SysName:XML</SVEXPORTFORMAT>
        $companyTag
        <SVFROMDATE TYPE=""Date"">$bFromYmd</SVFROMDATE>
        <SVTODATE TYPE=""Date"">$bToYmd</SVTODATE>
      </STATICVARIABLES>
      <TDL>
        <TDLMESSAGE>
          <COLLECTION NAME=""AllVouchersBelongsTo"">
            <TYPE>Vouchers</TYPE>
            <BELONGSTO>Yes</BELONGSTO>
            <FETCH>GUID, REMOTEID, MASTERID, ALTERID, VOUCHERNUMBER, VOUCHERTYPENAME, DATE, REFERENCEDATE, REFERENCE, NARRATION, PARTYLEDGERNAME, PARTYNAME, PERSISTEDVIEW, *</FETCH>
            <FETCH>ALLLEDGERENTRIES.*, ALLINVENTORYENTRIES.*, INVENTORYENTRIESIN.*, INVENTORYENTRIESOUT.*, LEDGERENTRIES.*, ALLINVENTORYALLOCATIONS.*, BATCHALLOCATIONS.*, ADDRESS.*, BASICBUYERADDRESS.*</FETCH>
          </COLLECTION>
        </TDLMESSAGE>
      </TDL>
    </DESC>
  </BODY>
</ENVELOPE>
""@
            }},
            @{{
                Label = ""TDL Report (PeriodDayBook)""
                Xml = @""
<ENVELOPE>
  <HEADER>
    <TALLYREQUEST>Export Data</TALLYREQUEST>
  </HEADER>
  <BODY>
    <EXPORTDATA>
      <REQUESTDESC>
        <REPORTNAME>PeriodDayBook</REPORTNAME>
        <STATICVARIABLES>
          <SVEXPORTFORMAT>`$`$SysName:XML</SVEXPORTFORMAT>
          $companyTag
          <SVFROMDATE TYPE=""Date"">$bFromYmd</SVFROMDATE>
          <SVTODATE TYPE=""Date"">$bToYmd</SVTODATE>
          <EXPLODEFLAG>Yes</EXPLODEFLAG>
        </STATICVARIABLES>
        <TDL>
          <TDLMESSAGE>
            <REPORT NAME=""PeriodDayBook"">
              <USE>Day Book</USE>
              <SET>SVFromDate : ##SVFromDate</SET>
              <SET>SVToDate : ##SVToDate</SET>
            </REPORT>
          </TDLMESSAGE>
        </TDL>
      </REQUESTDESC>
    </EXPORTDATA>
  </BODY>
</ENVELOPE>
""@
            }},
            @{{
                Label = ""Voucher Register""
                Xml = @""
<ENVELOPE>
  <HEADER>
    <TALLYREQUEST>Export Data</TALLYREQUEST>
  </HEADER>
  <BODY>
    <EXPORTDATA>
      <REQUESTDESC>
        <REPORTNAME>Voucher Register</REPORTNAME>
        <STATICVARIABLES>
          <SVEXPORTFORMAT>`$`$SysName:XML</SVEXPORTFORMAT>
          $companyTag
          <SVFROMDATE TYPE=""Date"">$bFromYmd</SVFROMDATE>
          <SVTODATE TYPE=""Date"">$bToYmd</SVTODATE>
          <EXPLODEFLAG>Yes</EXPLODEFLAG>
        </STATICVARIABLES>
      </REQUESTDESC>
    </EXPORTDATA>
  </BODY>
</ENVELOPE>
""@
            }},
            @{{
                Label = ""DayBook (d-MMM-yyyy)""
                Xml = @""
<ENVELOPE>
  <HEADER>
    <TALLYREQUEST>Export Data</TALLYREQUEST>
  </HEADER>
  <BODY>
    <EXPORTDATA>
      <REQUESTDESC>
        <REPORTNAME>Day Book</REPORTNAME>
        <STATICVARIABLES>
          <SVEXPORTFORMAT>`$`$SysName:XML</SVEXPORTFORMAT>
          $companyTag
          <SVFROMDATE>$bFromTallyStr</SVFROMDATE>
          <SVTODATE>$bToTallyStr</SVTODATE>
          <EXPLODEFLAG>Yes</EXPLODEFLAG>
        </STATICVARIABLES>
      </REQUESTDESC>
    </EXPORTDATA>
  </BODY>
</ENVELOPE>
""@
            }},
            @{{
                Label = ""DayBook (TYPE=Date)""
                Xml = @""
<ENVELOPE>
  <HEADER>
    <TALLYREQUEST>Export Data</TALLYREQUEST>
  </HEADER>
  <BODY>
    <EXPORTDATA>
      <REQUESTDESC>
        <REPORTNAME>Day Book</REPORTNAME>
        <STATICVARIABLES>
          <SVEXPORTFORMAT>`$`$SysName:XML</SVEXPORTFORMAT>
          $companyTag
          <SVFROMDATE TYPE=""Date"">$bFromYmd</SVFROMDATE>
          <SVTODATE TYPE=""Date"">$bToYmd</SVTODATE>
          <EXPLODEFLAG>Yes</EXPLODEFLAG>
        </STATICVARIABLES>
      </REQUESTDESC>
    </EXPORTDATA>
  </BODY>
</ENVELOPE>
""@
            }}
        )

        $batchExported = $false
        $order = @()
        if ($activeStrategyIndex -gt 0 -and $activeStrategyIndex -lt $candidates.Count) {{
            $order += $activeStrategyIndex
            for ($c = 0; $c -lt $candidates.Count; $c++) {{
                if ($c -ne $activeStrategyIndex) {{ $order += $c }}
            }}
        }} else {{
            for ($c = 0; $c -lt $candidates.Count; $c++) {{ $order += $c }}
        }}

        foreach ($cIdx in $order) {{
            $cand = $candidates[$cIdx]
            try {{
                Write-Host ""     Querying Tally via $($cand.Label)..."" -ForegroundColor Gray
                $tallyReq = [System.Net.HttpWebRequest]::Create($TallyUrl)
                $tallyReq.Method = ""POST""
                $tallyReq.ContentType = ""text/xml;charset=utf-8""
                $tallyReq.Timeout = 180000
                
                $bytes = [System.Text.Encoding]::UTF8.GetBytes($cand.Xml)
                $tallyReq.ContentLength = $bytes.Length
                $stream = $tallyReq.GetRequestStream()
                $stream.Write($bytes, 0, $bytes.Length)
                $stream.Close()
                
                $resp = $tallyReq.GetResponse()
                $respStream = $resp.GetResponseStream()
                $fs = New-Object System.IO.FileStream($tempVouchersPath, [System.IO.FileMode]::Create)
                $respStream.CopyTo($fs)
                $fs.Close()
                $respStream.Close()
                $resp.Close()
                
                $fileInfo = Get-Item $tempVouchersPath
                if ($fileInfo.Length -gt 0) {{
                    $sample = [System.IO.File]::ReadAllText($tempVouchersPath)
                    $vchMatches = [System.Text.RegularExpressions.Regex]::Matches($sample, '<DATE>\s*(\d{{8}})\s*</DATE>')
                    if ($vchMatches.Count -gt 0 -and -not $sample.TrimEnd().EndsWith(""</ENVELOPE>"")) {{
                        Write-Host ""     -> [WARN] Tally's answer via $($cand.Label) was cut off ($([Math]::Round($fileInfo.Length / 1024, 1)) KB) - trying again..."" -ForegroundColor Yellow
                        continue
                    }}
                    if ($vchMatches.Count -gt 0) {{
                        $dates = @()
                        foreach ($vm in $vchMatches) {{ $dates += $vm.Groups[1].Value }}
                        $uniqueDates = @($dates | Select-Object -Unique | Sort-Object)
                        
                        $earliestDisplay = Format-TallyDateStr $uniqueDates[0]
                        $latestDisplay = Format-TallyDateStr $uniqueDates[-1]
                        Write-Host ""     [OK] Found $($vchMatches.Count) voucher(s) spanning $($uniqueDates.Count) date(s) ($earliestDisplay to $latestDisplay)!"" -ForegroundColor Green
                        $activeStrategyIndex = $cIdx
                        $batchExported = $true
                        break
                    }}
                    elseif ($sample.Contains(""<ENVELOPE>"") -and -not $sample.Contains(""<LINEERROR>"")) {{
                        Write-Host ""     [OK] 0 vouchers in this date window ($bFromDisplay to $bToDisplay)."" -ForegroundColor Gray
                        $activeStrategyIndex = $cIdx
                        $batchExported = $true
                        break
                    }}
                }}
            }} catch {{
                Write-Host ""     -> Strategy $($cand.Label) failed: $($_.Exception.Message)"" -ForegroundColor Yellow
            }}
        }}

        if ($batchExported -and (Test-Path $tempVouchersPath)) {{
            $tallyFailures = 0
            $sample = [System.IO.File]::ReadAllText($tempVouchersPath)
            $localCount = [System.Text.RegularExpressions.Regex]::Matches($sample, '<VOUCHER(?=[\s>/])').Count

            if ($localCount -gt 0) {{
                $maxTries = if ($batch.From -lt $batch.To) {{ 1 }} else {{ 2 }}
                $verified = $false
                $lastReason = """"
                for ($tryNo = 1; $tryNo -le $maxTries -and -not $verified; $tryNo++) {{
                    Write-Host ""     -> Uploading Batch XML ($([Math]::Round($sample.Length / 1024, 2)) KB, $localCount voucher(s)) to Cloud DB..."" -ForegroundColor Gray
                    $up = Send-VoucherXmlToCloud $sample $localCount
                    if (-not $up.Ok) {{
                        $lastReason = ""upload to ConnectERP failed: $($up.Error)""
                        if ($up.ServerAnswered) {{ $cloudFailures = 0 }} else {{ $cloudFailures++ }}
                        if ($cloudFailures -ge 3) {{ break }}
                        continue
                    }}
                    $cloudFailures = 0
                    $vr = $up.Response
                    $created = [int]$vr.vouchersCreated
                    $already = if ($null -ne $vr.vouchersFound) {{ [int]$vr.vouchersAlreadyImported }} else {{ [int]$vr.vouchersSkipped }}
                    $ignored = if ($null -ne $vr.vouchersFound) {{ [int]$vr.vouchersIgnoredEmpty }} else {{ 0 }}
                    $totalVouchersCreated += $created
                    $verdict = Get-VoucherBatchVerdict $vr $localCount
                    if ($verdict.Ok) {{
                        $verified = $true
                        $totalVouchersSkipped += $already
                        $verifiedInErp += ($created + $already)
                        $note = if ($tryNo -gt 1) {{ "" [RECOVERED after retry]"" }} else {{ """" }}
                        Write-Host ""     [VERIFIED] Tally $($localCount - $ignored) = ConnectERP $($created + $already) ($created new, $already already there)$note"" -ForegroundColor Green
                    }} else {{
                        $lastReason = $verdict.Reason
                        if ($vr.skippedDetails) {{
                            foreach ($sk in @($vr.skippedDetails)) {{
                                if ($null -eq $sk.kind -or $sk.kind -eq ""Rejected"") {{
                                    $allSkippedVouchers += $sk
                                    $vDateStr = if ($sk.voucherDate) {{ $sk.voucherDate }} else {{ ""Unknown Date"" }}
                                    $vNoStr = if ($sk.voucherNumber) {{ ""#$($sk.voucherNumber)"" }} else {{ ""No#"" }}
                                    Write-Host ""       - [$($sk.voucherTypeName)] $vNoStr ($vDateStr): $($sk.reason)"" -ForegroundColor DarkYellow
                                }}
                            }}
                        }}
                    }}
                }}

                if (-not $verified) {{
                    Write-Host ""     [PROBLEM] $bFromDisplay to $bToDisplay : $lastReason"" -ForegroundColor Yellow
                    if ($cloudFailures -ge 3) {{
                        Write-Host ""     [STOPPED] ConnectERP has stopped answering - the sync was stopped instead of retrying every remaining date range. Check the server URL / network and run the sync again."" -ForegroundColor Red
                        $unresolved += [PSCustomObject]@{{ From = $batch.From; To = $syncToDate; Reason = ""ConnectERP stopped answering"" }}
                        $stopSync = $true
                    }} elseif ($batch.From -lt $batch.To) {{
                        Write-Host ""     Splitting $bFromDisplay to $bToDisplay into single days to isolate the problem..."" -ForegroundColor Yellow
                        $dayList = @()
                        for ($dd = $batch.From.Date; $dd -le $batch.To.Date; $dd = $dd.AddDays(1)) {{ $dayList += [PSCustomObject]@{{ From = $dd; To = $dd }} }}
                        $batches.InsertRange($bIdx + 1, $dayList)
                        $totalBatches = $batches.Count
                    }} else {{
                        Write-Host ""     [UNRESOLVED] $bFromDisplay : $lastReason"" -ForegroundColor Red
                        $unresolved += [PSCustomObject]@{{ From = $batch.From; To = $batch.To; Reason = $lastReason }}
                    }}
                }}
            }}
        }} else {{
            $tallyFailures++
            Write-Host ""     [PROBLEM] $bFromDisplay to $bToDisplay : could not get a complete answer from Tally."" -ForegroundColor Yellow
            if ($tallyFailures -ge 4) {{
                Write-Host ""     [STOPPED] Tally has stopped answering - the sync was stopped instead of retrying every remaining date range. Check that Tally is running with the company open, then run the sync again."" -ForegroundColor Red
                $unresolved += [PSCustomObject]@{{ From = $batch.From; To = $syncToDate; Reason = ""Tally stopped answering"" }}
                $stopSync = $true
            }} elseif ($batch.From -lt $batch.To) {{
                Write-Host ""     Splitting $bFromDisplay to $bToDisplay into single days..."" -ForegroundColor Yellow
                $dayList = @()
                for ($dd = $batch.From.Date; $dd -le $batch.To.Date; $dd = $dd.AddDays(1)) {{ $dayList += [PSCustomObject]@{{ From = $dd; To = $dd }} }}
                $batches.InsertRange($bIdx + 1, $dayList)
                $totalBatches = $batches.Count
            }} else {{
                Write-Host ""     [UNRESOLVED] $bFromDisplay : could not get a complete answer from Tally."" -ForegroundColor Red
                $unresolved += [PSCustomObject]@{{ From = $batch.From; To = $batch.To; Reason = ""Tally did not return a complete answer"" }}
            }}
        }}

        if ($stopSync) {{ break }}
    }}

    $syncHadIssues = ($unresolved.Count -gt 0)
    Write-Host """"
    if (-not $syncHadIssues) {{
        Write-Host ""  [SUCCESS] All Voucher Batches Reconciled - Tally and ConnectERP MATCH:"" -ForegroundColor Green
    }} else {{
        Write-Host ""  [ATTENTION] Voucher sync finished WITH ISSUES - Tally and ConnectERP are NOT fully matched:"" -ForegroundColor Yellow
    }}
    Write-Host ""    - Vouchers confirmed in ConnectERP (match Tally) : $verifiedInErp"" -ForegroundColor Cyan
    Write-Host ""    - Newly posted in this run                      : $totalVouchersCreated"" -ForegroundColor Cyan
    Write-Host ""    - Already in ConnectERP from earlier runs       : $totalVouchersSkipped"" -ForegroundColor Gray
    if ($unresolved.Count -gt 0) {{
        Write-Host ""    - Date ranges NOT reconciled (retried automatically on the next run):"" -ForegroundColor Red
        foreach ($u in ($unresolved | Select-Object -First 15)) {{
            $uTxt = if ($u.From -eq $u.To) {{ $u.From.ToString('dd-MMM-yyyy') }} else {{ ""$($u.From.ToString('dd-MMM-yyyy')) to $($u.To.ToString('dd-MMM-yyyy'))"" }}
            Write-Host ""        $uTxt : $($u.Reason)"" -ForegroundColor Red
        }}
    }}

    if ($allSkippedVouchers.Count -gt 0) {{
        $timestamp = Get-Date -Format ""yyyyMMdd_HHmmss""
        $logFile = ""ConnectERP_Skipped_Vouchers_$timestamp.log""
        $logLines = @(
            ""================================================================="",
            ""  ConnectERP Tally Sync - Skipped Vouchers Audit Log"",
            ""  Date/Time : $(Get-Date -Format 'yyyy-MM-dd HH:mm:ss')"",
            ""  Company ID: $CompanyId"",
            ""  Period    : $fromDisplay to $toDisplay"",
            ""  Total Created : $totalVouchersCreated"",
            ""  Total Skipped : $($allSkippedVouchers.Count)"",
            ""================================================================="",
            """",
            ""VOUCHER DETAILS & SKIP REASONS:"",
            ""-----------------------------------------------------------------""
        )
        $idx = 1
        foreach ($sk in $allSkippedVouchers) {{
            $vDateStr = if ($sk.voucherDate) {{ $sk.voucherDate }} else {{ ""Unknown Date"" }}
            $vNoStr = if ($sk.voucherNumber) {{ $sk.voucherNumber }} else {{ ""(No Number)"" }}
            $amtStr = if ($null -ne $sk.amount) {{ ""Amt: $($sk.amount)"" }} else {{ """" }}
            $logLines += ""$idx. Date: $vDateStr | Type: $($sk.voucherTypeName) | VoucherNo: $vNoStr | $amtStr""
            $logLines += ""   Reason: $($sk.reason)""
            if ($sk.tallyGuid) {{ $logLines += ""   TallyGuid: $($sk.tallyGuid)"" }}
            $logLines += """"
            $idx++
        }}
        $logLines | Out-File -FilePath $logFile -Encoding utf8
        Write-Host """"
        Write-Host ""  [AUDIT] Detailed list of $($allSkippedVouchers.Count) skipped voucher(s) saved to:"" -ForegroundColor Yellow
        Write-Host ""    $logFile"" -ForegroundColor White
    }}

    try {{
    # Only move the ""last synced"" date across the part of the range that is PROVEN to match, so an unreconciled
    # day is pulled again on the next run instead of being skipped forever.
    $watermark = $syncToDate.Date
    if ($unresolved.Count -gt 0) {{
        $firstBad = ($unresolved | Sort-Object From | Select-Object -First 1).From
        $watermark = $firstBad.Date.AddDays(-1)
        if ($watermark -gt $syncToDate.Date) {{ $watermark = $syncToDate.Date }}
    }}
        @{{
            CompanyId = $CompanyId
            CompanyName = $targetCompanyName
            LastSyncTimestamp = (Get-Date -Format 'yyyy-MM-dd HH:mm:ss')
            LastSyncDate = $watermark.ToString('yyyy-MM-dd')
            TotalVouchersCreated = $totalVouchersCreated
            TotalVouchersSkipped = $totalVouchersSkipped
        }} | ConvertTo-Json | Set-Content -Path $stateFile -Encoding utf8
        Write-Host ""  [STATE] Incremental sync checkpoint saved for next run."" -ForegroundColor DarkGray
    }} catch {{ }}
}} finally {{
    if (Test-Path $tempVouchersPath) {{ Remove-Item $tempVouchersPath -Force -ErrorAction SilentlyContinue }}
}}

Write-Host """"
Write-Host ""================================================================="" -ForegroundColor Cyan
if ($syncHadIssues) {{
    Write-Host ""  Sync finished WITH ISSUES - see the list above; run it again.  "" -ForegroundColor Yellow
}} else {{
    Write-Host ""  Sync Completed Successfully! Tally and ConnectERP now match.    "" -ForegroundColor Green
}}
Write-Host ""================================================================="" -ForegroundColor Cyan
Write-Host """"

Read-Host ""Press Enter to exit...""";
    }
}
