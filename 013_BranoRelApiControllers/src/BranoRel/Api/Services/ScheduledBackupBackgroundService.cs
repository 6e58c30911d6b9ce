using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using MediatR;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Common;
using BranoRel.Application.Common.Security;
using BranoRel.Application.Features.Companies.Queries;
using BranoRel.Domain.Entities.Accounting;

namespace BranoRel.Api.Services;

/// <summary>
/// Background service that runs a full, password-zipped
/// tenant backup per company on a configurable schedule and saves it to a
/// server directory. Checks once a minute; a company is due once per day at
/// its configured BackupTime, tracked by LastBackupTime.
///
/// The heavy lifting is delegated to the existing manual-backup pipeline:
///   ExportCompanyBackupQuery → BackupZipService.CreateZippedBackupAsync
/// </summary>
public class ScheduledBackupBackgroundService : BackgroundService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<ScheduledBackupBackgroundService> _logger;
    private readonly IWebHostEnvironment _env;

    // In-memory semaphore per company to prevent overlapping snapshot executions in concurrency loops
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, byte> _activeBackups = new();

    public ScheduledBackupBackgroundService(
        IServiceProvider serviceProvider,
        ILogger<ScheduledBackupBackgroundService> logger,
        IWebHostEnvironment env)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
        _env = env;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Scheduled Data Backup Background Service started.");

        // Small startup delay so the API finishes booting before the first sweep.
        await Task.Delay(TimeSpan.FromSeconds(20), stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await ProcessDueBackupsAsync(stoppingToken);
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogError(ex, "Unhandled error during scheduled backup cycle.");
            }

            // Check once per minute — a company is due when its BackupTime has passed
            // since its last backup.
            await Task.Delay(TimeSpan.FromSeconds(60), stoppingToken);
        }

        _logger.LogInformation("Scheduled Data Backup Background Service stopped.");
    }

    private async Task ProcessDueBackupsAsync(CancellationToken stoppingToken)
    {
        using var scope = _serviceProvider.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IApplicationDbContext>();
        var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();

        var configs = await db.ScheduledBackupConfigurations
            .Where(c => c.IsEnabled)
            .ToListAsync(stoppingToken);

        // All schedule comparisons use local business-clock time and never raw UTC.
        var nowBusiness = DateTimeOffset.UtcNow.ToOffset(BusinessClock.Offset).DateTime;

        foreach (var config in configs)
        {
            if (stoppingToken.IsCancellationRequested) break;

            // A BackupTime that does not parse as a TimeSpan disables the schedule without any log
            // entry.
            if (!TimeSpan.TryParse(config.BackupTime, out var backupTimeOfDay))
                continue;

            // Due once today's scheduled time has elapsed, and not already run today.
            var todaysSlot = nowBusiness.Date.Add(backupTimeOfDay);
            var lastBackupBusiness = config.LastBackupTime.HasValue
                ? new DateTimeOffset(DateTime.SpecifyKind(config.LastBackupTime.Value, DateTimeKind.Utc)).ToOffset(BusinessClock.Offset).DateTime
                : (DateTime?)null;

            // The slot is today's date plus BackupTime in business-clock time, and LastBackupTime
            // is treated as UTC and moved to that clock before comparing. Example: BackupTime
            // "02:30", now 02:31, last run yesterday at 02:30 gives due; a second sweep at 02:32
            // sees the new last run at 02:31, which is not before the slot, so it is skipped.
            var isDue = nowBusiness >= todaysSlot && (lastBackupBusiness == null || lastBackupBusiness < todaysSlot);
            if (!isDue) continue;

            // TryAdd fails while a run for this company is still in flight, so a backup that
            // outlasts a minute is not started twice; the entry is removed only in the finally of
            // the task below.
            if (!_activeBackups.TryAdd(config.CompanyId, 0))
                continue;

            // Fire-and-forget, so one slow company does not hold up the sweep for the others. The
            // task cannot use the outer scope, which is disposed when this method returns, so it
            // makes its own.
            _ = Task.Run(async () =>
            {
                var companyId = config.CompanyId;
                Guid? logId = null;
                try
                {
                    using var innerScope = _serviceProvider.CreateScope();
                    var innerDb = innerScope.ServiceProvider.GetRequiredService<IApplicationDbContext>();
                    var innerMediator = innerScope.ServiceProvider.GetRequiredService<IMediator>();

                    _logger.LogInformation("Starting scheduled full encrypted backup for company {CompanyId}", companyId);

                    // Record the run as soon as it starts, so an
                    // overdue/failed schedule is visible even if the snapshot errors.
                    var log = new ScheduledBackupLog(companyId, "Scheduled");
                    innerDb.ScheduledBackupLogs.Add(log);
                    // The log row is saved before the export starts, so a run that fails or hangs
                    // still shows up as started.
                    await innerDb.SaveChangesAsync(stoppingToken);
                    logId = log.Id;

                    // 1. Collect backup payload via our clean Application query handler
                    var backupDto = await innerMediator.Send(new ExportCompanyBackupQuery(companyId), stoppingToken);

                    // 2. Resolve target directory (company override or global backups default)
                    string baseBackupDir = !string.IsNullOrWhiteSpace(config.StoragePath)
                        ? config.StoragePath
                        : Path.Combine(_env.ContentRootPath, "App_Data", "Backups", companyId.ToString());

                    // 3. Create the password-protected archive on the server drive
                    var (savedPath, sizeBytes) = await BackupZipService.CreateZippedBackupAsync(
                        backupDto,
                        config.BackupPassword ?? "connect",
                        baseBackupDir,
                        null,
                        stoppingToken);

                    var fileName = Path.GetFileName(savedPath);
                    log.Complete(fileName, sizeBytes);

                    // Update configuration audit metadata
                    var targetConfig = await innerDb.ScheduledBackupConfigurations
                        .FirstOrDefaultAsync(c => c.CompanyId == companyId, stoppingToken);
                    // The configuration is loaded again in this scope, because the one read by the
                    // sweep belongs to a disposed context.
                    targetConfig?.RecordOutcome("Success", fileName, sizeBytes, null);

                    await innerDb.SaveChangesAsync(stoppingToken);

                    // 4. Automatic cleanup/purge of files past retention window
                    PurgeOldBackups(baseBackupDir, config.RetentionDays, backupDto.Company.Name);

                    _logger.LogInformation("Scheduled backup completed successfully for company {CompanyId}: {FileName} ({SizeBytes} bytes)",
                        companyId, fileName, sizeBytes);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Scheduled backup failed for company {CompanyId}", companyId);

                    // Failures are recorded through a fresh scope, because the context from the
                    // try block may hold the changes that failed to save.
                    try
                    {
                        using var innerScope = _serviceProvider.CreateScope();
                        var innerDb = innerScope.ServiceProvider.GetRequiredService<IApplicationDbContext>();

                        // The failure message is cut to 4000 characters before it is stored on the
                        // log and the configuration.
                        var failureReason = ex.Message.Length > 4000 ? ex.Message.Substring(0, 4000) : ex.Message;

                        // logId is set only after the start log is saved; if that save failed
                        // there is no row to mark as failed.
                        if (logId.HasValue)
                        {
                            var log = await innerDb.ScheduledBackupLogs
                                .FirstOrDefaultAsync(l => l.Id == logId.Value);
                            log?.Fail(failureReason);
                        }

                        var failedConfig = await innerDb.ScheduledBackupConfigurations
                            .FirstOrDefaultAsync(c => c.CompanyId == companyId);
                        failedConfig?.RecordOutcome("Failed", null, null, failureReason);
                        await innerDb.SaveChangesAsync();
                    }
                    catch (Exception innerEx)
                    {
                        _logger.LogError(innerEx, "Could not record the failed scheduled backup outcome for company {CompanyId}", companyId);
                    }
                }
                finally
                {
                    _activeBackups.TryRemove(companyId, out _);
                }
            }, stoppingToken);
        }
    }

    /// <summary>
    /// Deletes old SCHEDULED backup files past the retention window for the company.
    /// Files are generated in the format {SanitizedCompanyName}_Backup_{yyyyMMdd_HHmmss}.zip.
    ///
    /// Guardrails against deleting anything we didn't write ourselves (the directory
    /// may be a configured Storage Path which can be shared or pointed at a cloud-sync /
    /// drive root, so an unfiltered "*.zip" sweep is dangerous):
    ///   - the filename must match THIS company's own backup naming scheme, so other
    ///     external files / other companies' backups sharing the folder are untouched;
    ///   - the file must be past retention but not touched recently, so a
    ///     just-finished backup can never be swept.
    /// </summary>
    private void PurgeOldBackups(string directory, int retentionDays, string companyName)
    {
        // Purge errors are logged as warnings only; they never turn a saved backup into a failure.
        try
        {
            if (!Directory.Exists(directory)) return;

            // Retention is at least one day; zero or negative RetentionDays still keeps the last
            // day's files. Example: RetentionDays 30 removes files whose creation and last-write
            // times are both more than 30 days ago.
            var cutoff = DateTime.UtcNow.AddDays(-Math.Max(1, retentionDays));
            // Invalid filename characters in the company name become "_", giving the prefix the
            // file is expected to start with; the regex below escapes it and allows an optional
            // numeric suffix after the timestamp.
            var safeCompanyPrefix = string.Join("_", companyName.Split(Path.GetInvalidFileNameChars()));
            var ownName = new Regex(
                "^" + Regex.Escape(safeCompanyPrefix) + @"_Backup_\d{8}_\d{6}(_\d+)?\.zip$",
                RegexOptions.IgnoreCase);

            var oldFiles = Directory.GetFiles(directory, "*.zip")
                .Where(f => ownName.IsMatch(Path.GetFileName(f)));

            foreach (var file in oldFiles)
            {
                var info = new FileInfo(file);
                // Only sweep files that have aged past retention AND haven't been touched
                // for the same window.
                if (info.CreationTimeUtc < cutoff && info.LastWriteTimeUtc < cutoff)
                {
                    info.Delete();
                    _logger.LogInformation("Purged old backup file: {File}", file);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to purge old backup files in {Directory}", directory);
        }
    }
}
