/*
 * Builds a Tally sync diagnostic report for one company and returns it two ways: as fixed-width
 * plain text and as indented JSON. The MediatR handler first loads the company, failing with
 * NotFoundException if it is absent. It then loads the company's optional sync configuration, its
 * ten most recent sync logs, and one target log, chosen by request.LogId or defaulting to the
 * newest run. All reads use AsNoTracking and nothing is saved. Both output forms are built from
 * the same DTO instances and the same generated-at string, so the text and JSON report identical
 * values.
 */
namespace BranoRel.Application.Features.TallyImport.Queries;

using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.TallyImport.Dtos;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

/// <summary>
/// Holds no state except the injected database context, so each Handle call is independent of the
/// others.
/// </summary>
public class GetTallySyncSummaryReportQueryHandler
    : IRequestHandler<GetTallySyncSummaryReportQuery, TallySyncSummaryReportDto>
{
    private readonly IApplicationDbContext _db;

    public GetTallySyncSummaryReportQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<TallySyncSummaryReportDto> Handle(
        GetTallySyncSummaryReportQuery request,
        CancellationToken cancellationToken)
    {
        // The company is checked before any sync data is read, so an unknown CompanyId throws
        // without running the configuration or log queries.
        var company = await _db.Companies
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == request.CompanyId, cancellationToken);

        if (company is null)
            throw new NotFoundException("Company", request.CompanyId);

        var config = await _db.TallySyncConfigurations
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.CompanyId == request.CompanyId, cancellationToken);

        // A missing configuration stays null; the text report then prints the "using defaults"
        // line, and the JSON "configuration" property is null. The last four constructor arguments
        // are fixed literals, not values read from the stored configuration.
        TallySyncConfigurationDto? configDto = config is null
            ? null
            : new TallySyncConfigurationDto(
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
                false,
                false,
                "09:00",
                "20:00");

        // Get recent logs
        var recentLogs = await _db.TallySyncLogs
            .AsNoTracking()
            .Where(l => l.CompanyId == request.CompanyId)
            .OrderByDescending(l => l.StartTime)
            .Take(10)
            .Select(l => new TallySyncLogDto(
                l.Id,
                l.CompanyId,
                l.TriggerType,
                l.SyncType,
                l.StartTime,
                l.EndTime,
                l.Status,
                l.MastersCreated,
                l.MastersSkipped,
                l.VouchersCreated,
                l.VouchersSkipped,
                l.ErrorMessage,
                l.DetailsJson))
            .ToListAsync(cancellationToken);

        // With a LogId, the ten recent logs are searched first so the common case needs no extra
        // query. Only a miss goes back to the database. Without a LogId, the newest run is used:
        // it is the first item because the list is ordered by StartTime descending. An empty list
        // gives null.
        TallySyncLogDto? selectedLog = null;
        if (request.LogId.HasValue)
        {
            selectedLog = recentLogs.FirstOrDefault(l => l.Id == request.LogId.Value);
            if (selectedLog == null)
            {
                // The CompanyId filter means a LogId belonging to another company finds nothing,
                // so selectedLog stays null and the report says "No sync execution log found."
                var dbLog = await _db.TallySyncLogs
                    .AsNoTracking()
                    .FirstOrDefaultAsync(l => l.Id == request.LogId.Value && l.CompanyId == request.CompanyId, cancellationToken);

                if (dbLog != null)
                {
                    // This mapping repeats the Select projection used for recentLogs field for
                    // field, so both must change together if TallySyncLogDto changes.
                    selectedLog = new TallySyncLogDto(
                        dbLog.Id,
                        dbLog.CompanyId,
                        dbLog.TriggerType,
                        dbLog.SyncType,
                        dbLog.StartTime,
                        dbLog.EndTime,
                        dbLog.Status,
                        dbLog.MastersCreated,
                        dbLog.MastersSkipped,
                        dbLog.VouchersCreated,
                        dbLog.VouchersSkipped,
                        dbLog.ErrorMessage,
                        dbLog.DetailsJson);
                }
            }
        }
        else
        {
            selectedLog = recentLogs.FirstOrDefault();
        }

        // A default (unset) date becomes null, which shows as "Not set" in the text and as null in
        // the JSON. Any other value is formatted as yyyy-MM-dd.
        string? fyStart = company.CurrentFinancialYearFrom == default
            ? null
            : company.CurrentFinancialYearFrom.ToString("yyyy-MM-dd");

        string? bbFrom = company.BooksBeginningFrom == default
            ? null
            : company.BooksBeginningFrom.ToString("yyyy-MM-dd");

        // Taken once so the text header, the JSON generatedAt and the returned DTO all carry the
        // same instant. In the format string, T and Z are not specifiers and are copied literally.
        // Z matches the UTC source.
        var generatedAt = DateTime.UtcNow;
        var generatedAtStr = generatedAt.ToString("yyyy-MM-ddTHH:mm:ssZ");

        // Build text report
        var reportSb = new System.Text.StringBuilder();
        // Labels are padded to a fixed width so that every colon in the key/value lines lines up
        // in a monospaced view.
        reportSb.AppendLine("================================================================================");
        reportSb.AppendLine("                 CONNECTERP - TALLY DATA SYNC DIAGNOSTIC REPORT                 ");
        reportSb.AppendLine("================================================================================");
        reportSb.AppendLine($"Report Generated At (UTC): {generatedAtStr}");
        reportSb.AppendLine($"Company Name             : {company.Name}");
        reportSb.AppendLine($"Company ID               : {company.Id}");
        reportSb.AppendLine($"GSTIN                    : {company.Gstin ?? "N/A"}");
        reportSb.AppendLine($"Financial Year Start     : {fyStart ?? "Not set"}");
        reportSb.AppendLine($"Books Beginning From     : {bbFrom ?? "Not set"}");
        reportSb.AppendLine();

        reportSb.AppendLine("--- TALLY SYNC CONFIGURATION ---");
        if (configDto != null)
        {
            reportSb.AppendLine($"Sync Method              : {configDto.SyncMethod}");
            reportSb.AppendLine($"Tally Server URL         : {configDto.TallyServerUrl}");
            reportSb.AppendLine($"Configured Company       : {configDto.TallyCompanyName ?? "(Auto-detect active)"}");
            reportSb.AppendLine($"Auto Sync Enabled        : {configDto.AutoSyncEnabled}");
            reportSb.AppendLine($"Sync Interval (Minutes)  : {configDto.SyncIntervalMinutes}");
            reportSb.AppendLine($"Sync Masters Enabled     : {configDto.SyncMastersEnabled}");
            reportSb.AppendLine($"Sync Vouchers Enabled    : {configDto.SyncVouchersEnabled}");
            reportSb.AppendLine($"Last Sync Status         : {configDto.LastSyncStatus ?? "None"}");
            // LastSyncTime is nullable; when it has no value, the whole expression falls through
            // to "Never".
            reportSb.AppendLine($"Last Sync Time           : {configDto.LastSyncTime?.ToString("yyyy-MM-dd HH:mm:ss") ?? "Never"}");
        }
        else
        {
            reportSb.AppendLine("No specific Tally sync configuration saved yet (using defaults).");
        }
        reportSb.AppendLine();

        reportSb.AppendLine("--- TARGET SYNC EXECUTION AUDIT ---");
        if (selectedLog != null)
        {
            reportSb.AppendLine($"Log ID                   : {selectedLog.Id}");
            reportSb.AppendLine($"Status                   : {selectedLog.Status}");
            reportSb.AppendLine($"Trigger Type             : {selectedLog.TriggerType}");
            reportSb.AppendLine($"Sync Type                : {selectedLog.SyncType}");
            reportSb.AppendLine($"Start Time (UTC)         : {selectedLog.StartTime:yyyy-MM-dd HH:mm:ss}");
            // A null EndTime marks a run still in progress, and it also makes the duration below
            // N/A.
            reportSb.AppendLine($"End Time (UTC)           : {selectedLog.EndTime?.ToString("yyyy-MM-dd HH:mm:ss") ?? "In Progress"}");

            // Elapsed time is taken from the two UTC timestamps and printed with one decimal. For
            // example, a start of 10:00:00.00 and an end of 10:01:30.54 gives 90.54, which prints
            // as "90.5 seconds".
            double? durationSeconds = selectedLog.EndTime.HasValue
                ? (selectedLog.EndTime.Value - selectedLog.StartTime).TotalSeconds
                : null;

            reportSb.AppendLine($"Duration                 : {(durationSeconds.HasValue ? $"{durationSeconds.Value:F1} seconds" : "N/A")}");
            reportSb.AppendLine($"Masters Created/Updated  : {selectedLog.MastersCreated}");
            reportSb.AppendLine($"Masters Skipped          : {selectedLog.MastersSkipped}");
            reportSb.AppendLine($"Vouchers Created/Updated : {selectedLog.VouchersCreated}");
            reportSb.AppendLine($"Vouchers Skipped         : {selectedLog.VouchersSkipped}");
            reportSb.AppendLine($"Error Message            : {selectedLog.ErrorMessage ?? "None (Clean execution)"}");

            // Null, empty or whitespace-only details skip the whole diagnostic section, including
            // the batch table.
            if (!string.IsNullOrWhiteSpace(selectedLog.DetailsJson))
            {
                // Invalid JSON, or a batch property of the wrong JSON type (GetInt32 on a string,
                // for example), throws and lands in the catch block. Table rows appended before
                // the throw stay in the builder, so the raw details may follow a partial table.
                try
                {
                    // Parse and format DateBatches if available
                    using var document = JsonDocument.Parse(selectedLog.DetailsJson);
                    // The breakdown table appears only when the root has a non-empty DateBatches
                    // array. Other shapes go straight to the pretty-printed details.
                    if (document.RootElement.TryGetProperty("DateBatches", out var batchesProp) && batchesProp.ValueKind == JsonValueKind.Array && batchesProp.GetArrayLength() > 0)
                    {
                        reportSb.AppendLine();
                        reportSb.AppendLine("--- DATE-WISE VOUCHER IMPORT BREAKDOWN ---");
                        // Header cells are left-aligned in 8 columns (26 for the date range). The
                        // row format below uses the same widths but right-aligns the three counts.
                        reportSb.AppendLine($"{"Batch #",-8} | {"Date Range",-26} | {"Status",-8} | {"Created",-8} | {"Skipped",-8} | {"Warnings",-8}");
                        reportSb.AppendLine(new string('-', 78));

                        foreach (var batch in batchesProp.EnumerateArray())
                        {
                            // A missing property falls back to 0 for numbers, an empty string for
                            // dates, or "Success" for status, so a sparse batch object still
                            // yields a row.
                            int batchNum = batch.TryGetProperty("BatchNumber", out var p) ? p.GetInt32() : 0;
                            int totalBatches = batch.TryGetProperty("TotalBatches", out var p2) ? p2.GetInt32() : 0;
                            string fromDate = batch.TryGetProperty("FromDate", out var p3) ? p3.GetString()! : "";
                            string toDate = batch.TryGetProperty("ToDate", out var p4) ? p4.GetString()! : "";
                            string status = batch.TryGetProperty("Status", out var p5) ? p5.GetString()! : "Success";
                            int created = batch.TryGetProperty("VouchersCreated", out var p6) ? p6.GetInt32() : 0;
                            int skipped = batch.TryGetProperty("VouchersSkipped", out var p7) ? p7.GetInt32() : 0;
                            int warnings = batch.TryGetProperty("WarningsCount", out var p8) ? p8.GetInt32() : 0;

                            // For example, batch 2 of 5 with 12 created vouchers renders as "2/5"
                            // padded to 8, then "from..to", then "12" right-aligned in 8. Values
                            // longer than their width are not cut, so they push the later columns
                            // to the right.
                            reportSb.AppendLine($"{$"{batchNum}/{totalBatches}",-8} | {fromDate + ".." + toDate,-26} | {status,-8} | {created,8} | {skipped,8} | {warnings,8}");
                        }
                    }

                    reportSb.AppendLine();
                    reportSb.AppendLine("Diagnostic Details:");
                    // The parsed root is re-serialized with indentation, so compact stored JSON
                    // becomes readable. The JsonDocument is disposed when the try block ends.
                    reportSb.AppendLine(JsonSerializer.Serialize(document.RootElement, new JsonSerializerOptions { WriteIndented = true }));
                }
                catch
                {
                    // Fallback for unparseable details: the stored string is printed unchanged so
                    // the information is still visible.
                    reportSb.AppendLine();
                    reportSb.AppendLine("Diagnostic Details:");
                    reportSb.AppendLine(selectedLog.DetailsJson);
                }
            }
        }
        else
        {
            reportSb.AppendLine("No sync execution log found.");
        }
        reportSb.AppendLine();

        // Lists at most ten runs, newest first. With no logs, only this heading and the closing
        // rule are printed. An error line is added under a run only when its message has
        // non-whitespace text.
        reportSb.AppendLine("--- RECENT SYNC HISTORY (Last 10 Runs) ---");
        foreach (var log in recentLogs)
        {
            reportSb.AppendLine($"• [{log.StartTime:yyyy-MM-dd HH:mm}] Status: {log.Status,-7} | Masters: +{log.MastersCreated} ({log.MastersSkipped} skipped) | Vouchers: +{log.VouchersCreated} ({log.VouchersSkipped} skipped) | Trigger: {log.TriggerType}");
            if (!string.IsNullOrWhiteSpace(log.ErrorMessage))
            {
                reportSb.AppendLine($"    Error: {log.ErrorMessage}");
            }
        }
        reportSb.AppendLine("================================================================================");

        // The top-level and company property names are written in camelCase by hand. The nested
        // DTOs use these options, which set no naming policy, so their property names appear
        // exactly as declared.
        string structuredJson = JsonSerializer.Serialize(new
        {
            reportVersion = "2.0",
            generatedAt = generatedAtStr,
            company = new
            {
                id = company.Id,
                name = company.Name,
                gstin = company.Gstin,
                financialYearStart = fyStart,
                booksBeginningFrom = bbFrom
            },
            configuration = configDto,
            targetSyncLog = selectedLog,
            recentLogs = recentLogs
        }, new JsonSerializerOptions { WriteIndented = true });

        // Returns the raw fields alongside both rendered forms, so callers can use the data
        // without parsing the text or the JSON.
        return new TallySyncSummaryReportDto(
            company.Id,
            company.Name,
            company.Gstin,
            fyStart,
            bbFrom,
            generatedAtStr,
            configDto,
            selectedLog,
            recentLogs,
            reportSb.ToString(),
            structuredJson);
    }
}
