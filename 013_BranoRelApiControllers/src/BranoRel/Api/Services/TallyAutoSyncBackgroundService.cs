/*
 * Runs a startup recovery pass and a 15-second delay, then polls every 30 seconds for companies
 * whose Tally configuration enables automatic import sync or export, and decides for each company
 * whether that work is due. Sync is due by a daily local time or by minutes elapsed since the last
 * sync, and export by minutes elapsed since the last export. Due work runs on a detached task that
 * sends the MediatR sync command first and the push command second. A static per-company
 * dictionary keeps one company from having two overlapping runs.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.TallyImport.Commands;
using BranoRel.Application.Features.TallyImport.Dtos;
using BranoRel.Domain.Entities.Accounting;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Concurrent;

namespace BranoRel.Api.Services;

/// <summary>
/// Background service that triggers automated Tally synchronizations based on the scheduling rules
/// defined in TallySyncConfiguration (interval-phase or assigned daily time).
/// </summary>
public class TallyAutoSyncBackgroundService : BackgroundService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<TallyAutoSyncBackgroundService> _logger;

    /// <summary>
    /// The value byte is ignored, so the dictionary acts as a set of company ids with work in
    /// flight. Because the field is static, every instance of the service shares it.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, byte> _activeSyncs = new();

    public TallyAutoSyncBackgroundService(
        IServiceProvider serviceProvider,
        ILogger<TallyAutoSyncBackgroundService> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Tally Automated Sync Background Service started.");

        // Close any sync logs the previous process run (or a crash) left stuck on "Running".
        await RecoverOrphanedRunningLogsAsync(stoppingToken);

        // Wait 15 seconds on startup for the rest of the server/DB to be fully initialized
        await Task.Delay(TimeSpan.FromSeconds(15), stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // A failure in one cycle is logged and the loop goes on to the next cycle. The
                // filter lets an exception raised during shutdown propagate instead.
                await ProcessDueSyncsAsync(stoppingToken);
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogError(ex, "Unhandled error during Tally auto-sync cycle.");
            }

            // Check every 30 seconds
            await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
        }

        _logger.LogInformation("Tally Automated Sync Background Service stopped.");
    }

    // Closes any TallySyncLog a previous process run (or a crash) left on 'Running'.
    private async Task RecoverOrphanedRunningLogsAsync(CancellationToken ct)
    {
        try
        {
            using var scope = _serviceProvider.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<IApplicationDbContext>();
            // Only rows still marked "Running" are touched, so completed or failed logs keep their
            // status.
            var orphaned = await db.TallySyncLogs.Where(l => l.Status == "Running").ToListAsync(ct);
            if (orphaned.Count == 0)
            {
                return;
            }

            foreach (var log in orphaned)
            {
                // Each log is closed as "Interrupted" with its counters and details carried over
                // unchanged, so partial progress stays visible.
                log.Complete("Interrupted",
                    mastersCreated: log.MastersCreated, mastersSkipped: log.MastersSkipped,
                    vouchersCreated: log.VouchersCreated, vouchersSkipped: log.VouchersSkipped,
                    errorMessage: "This sync was still in progress when the application was restarted (or crashed) and could not finish - it is not a real sync failure, just an unresolved leftover from the previous process run. Run a fresh sync if needed.",
                    detailsJson: log.DetailsJson);
            }

            await db.SaveChangesAsync(ct);
            _logger.LogInformation("Recovered {Count} orphaned Tally sync log(s) left on 'Running' from a previous application run.", orphaned.Count);
        }
        catch (Exception ex)
        {
            // A recovery failure is only logged, and the polling loop still starts.
            _logger.LogError(ex, "Failed to recover orphaned Tally sync logs on startup.");
        }
    }

    private async Task ProcessDueSyncsAsync(CancellationToken stoppingToken)
    {
        using var scope = _serviceProvider.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<IApplicationDbContext>();
        var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();

        // The configurations are re-read every cycle without tracking, so edits made between
        // cycles take effect on the next poll.
        var configurations = await dbContext.TallySyncConfigurations
            .AsNoTracking()
            .Where(c => c.AutoSyncEnabled || c.AutoExportEnabled)
            .ToListAsync(stoppingToken);

        // One UTC snapshot is used for every interval check in this cycle. The business-hours and
        // daily-time checks use local time instead.
        var now = DateTime.UtcNow;

        foreach (var config in configurations)
        {
            if (stoppingToken.IsCancellationRequested) break;

            // Business hours gate - skip the scheduled sync/export entirely outside the configured window.
            if (config.BusinessHoursOnly && !config.IsWithinBusinessHours(DateTime.Now))
            {
                _logger.LogDebug(
                    "Auto-sync skipped for company {CompanyId}: current time {Time} is outside business hours ({Start} - {End}).",
                    config.CompanyId, DateTime.Now.ToString("HH:mm"), config.BusinessHoursStartTime, config.BusinessHoursEndTime);
                continue;
            }

            var isSyncDue = false;
            if (config.AutoSyncEnabled)
            {
                // The interval branch handles any schedule type other than "DailyTime", and also
                // "DailyTime" with a blank time. A "DailyTime" value that doesn't parse leaves
                // sync never due.
                if (config.SyncScheduleType == "DailyTime" && !string.IsNullOrWhiteSpace(config.DailySyncTime))
                {
                    if (TimeSpan.TryParse(config.DailySyncTime, out TimeSpan scheduledTime))
                    {
                        var localNow = DateTime.Now;
                        var scheduledDateTimeToday = localNow.Date.Add(scheduledTime);

                        // Trigger if current time is >= scheduled time AND it hasn't run today AFTER the scheduled time
                        var lastSyncLocal = config.LastSyncTime?.ToLocalTime();
                        // Example: DailySyncTime "02:30" at local 03:00 is due if the last sync
                        // was yesterday. It is not due if the last sync was today at 02:45.
                        // LastSyncTime is converted to local time before the comparison.
                        if (localNow >= scheduledDateTimeToday && (lastSyncLocal == null || lastSyncLocal < scheduledDateTimeToday))
                        {
                            isSyncDue = true;
                        }
                    }
                }
                else
                {
                    // IntervalPhase - due once ScheduledRetryIntervalMinutes have passed since the last sync.
                    isSyncDue = config.LastSyncTime == null || (now - config.LastSyncTime.Value).TotalMinutes >= config.ScheduledRetryIntervalMinutes;
                }
            }

            // Example: with SyncIntervalMinutes 60 and LastExportTime 10:00 UTC, a cycle at
            // 10:59:50 sees 59.8 minutes and skips. A cycle at 11:00:20 triggers the export.
            var isExportDue = config.AutoExportEnabled &&
                              (config.LastExportTime == null || (now - config.LastExportTime.Value).TotalMinutes >= config.SyncIntervalMinutes);

            if (!isSyncDue && !isExportDue)
            {
                continue;
            }

            // If a previous run for this company is still in flight, TryAdd fails and the whole
            // cycle for that company is skipped, even when only export is due.
            if (!_activeSyncs.TryAdd(config.CompanyId, 0))
            {
                _logger.LogDebug("Sync/Export already in progress for company {CompanyId}, skipping cycle.", config.CompanyId);
                continue;
            }

            // The task is not awaited, so one slow company doesn't delay the rest of the loop. The
            // entry added above is released only in this task's finally block.
            _ = Task.Run(async () =>
            {
                try
                {
                    // A new scope is needed because the outer scope is disposed when this method
                    // returns, which can happen before this task finishes.
                    using var innerScope = _serviceProvider.CreateScope();
                    var innerMediator = innerScope.ServiceProvider.GetRequiredService<IMediator>();

                    if (isSyncDue)
                    {
                        _logger.LogInformation("Triggering scheduled Tally Import sync for company {CompanyId}", config.CompanyId);
                        // When both sync and export are due, they run one after the other in this
                        // task, sync first. An exception from the sync means the export is not
                        // sent this time.
                        var syncCommand = new TriggerTallySyncNowCommand(config.CompanyId, "Scheduled", "Full");
                        await innerMediator.Send(syncCommand, stoppingToken);
                    }

                    if (isExportDue)
                    {
                        // Example: masters on and vouchers off gives "Masters". Both on, or both
                        // off, gives "All".
                        var exportType = config.ExportMastersEnabled && config.ExportVouchersEnabled ? "All"
                            : config.ExportMastersEnabled ? "Masters"
                            : config.ExportVouchersEnabled ? "Vouchers"
                            : "All";

                        _logger.LogInformation("Triggering scheduled Tally Auto-Export ({Type}) for company {CompanyId}", exportType, config.CompanyId);

                        // Reuse the inventory mode recorded in the last sync's details so the scheduled export follows it.
                        var exportWithoutInventory = false;
                        if (!string.IsNullOrWhiteSpace(config.LastSyncDetailsJson))
                        {
                            try
                            {
                                using var detailsDoc = System.Text.Json.JsonDocument.Parse(config.LastSyncDetailsJson);
                                if (detailsDoc.RootElement.TryGetProperty("exportWithoutInventory", out var wiEl))
                                {
                                    // Invalid JSON, or a property value that isn't a JSON boolean,
                                    // throws before this assignment. The catch below then leaves
                                    // the value false.
                                    exportWithoutInventory = wiEl.GetBoolean();
                                }
                            }
                            catch
                            {
                                // DetailsJson isn't always a flat object - fall back to the default (with inventory).
                            }
                        }

                        // Batch days and batch size come from the configuration. The positional
                        // nulls are passed unset.
                        var pushRequest = new PushToTallyRequestDto(
                            exportType,
                            null,
                            null,
                            null,
                            config.ExportBatchDays,
                            config.ExportBatchSize,
                            exportWithoutInventory,
                            null,
                            null
                        );
                        var push = new PushDataToTallyCommand(config.CompanyId, pushRequest);
                        await innerMediator.Send(push, stoppingToken);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Scheduled Tally sync/export failed for company {CompanyId}", config.CompanyId);
                }
                finally
                {
                    // Removal runs on success and on failure alike, so the next 30-second cycle
                    // can schedule this company again.
                    _activeSyncs.TryRemove(config.CompanyId, out _);
                }
            }, stoppingToken);
        }
    }
}
