using System.Collections.Concurrent;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Common.Locking;
using BranoRel.Application.Features.MarketSync.Commands;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace BranoRel.Api.Services
{
    /// <summary>
    /// Hosted loop that starts due marketplace syncs per company every 30 seconds, after first
    /// marking syncs left Running by a previous process as Interrupted.
    /// </summary>
    public class MarketAutoSyncBackgroundService : BackgroundService
    {
        /// <summary>
        /// Static so the per-company guard is shared by every instance in the process; it only
        /// stops overlap inside this process, while the SQL app lock covers other processes.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, byte> _activeSyncs = new();
        private readonly IServiceProvider _serviceProvider;
        private readonly Microsoft.Extensions.Logging.ILogger<MarketAutoSyncBackgroundService> _logger;

        public MarketAutoSyncBackgroundService(
            IServiceProvider serviceProvider, 
            Microsoft.Extensions.Logging.ILogger<MarketAutoSyncBackgroundService> logger)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("MarketConnect Automated Sync Background Service started.");

            // Sweep any sync runs that were left at Status="Running" by a prior
            // process (crash, redeploy) before the steady-state loop starts.
            await RecoverOrphanedRunningLogsAsync(stoppingToken);

            // Initial delay to allow the application to fully start and settle.
            await Task.Delay(TimeSpan.FromSeconds(20), stoppingToken);

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await ProcessDueSyncsAsync(stoppingToken);
                }
                catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                {
                    _logger.LogError(ex, "Unhandled error during MarketConnect auto-sync cycle.");
                }

                // Run scheduling loop every 30 seconds to check for due intervals
                await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
            }

            _logger.LogInformation("MarketConnect Automated Sync Background Service stopped.");
        }

        // Transitions Running sync logs whose per-company lock is free to
        // Interrupted, so a run left behind by a prior process does not stay
        // at Status="Running" indefinitely.
        private async Task RecoverOrphanedRunningLogsAsync(CancellationToken ct)
        {
            try
            {
                using var scope = _serviceProvider.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<IApplicationDbContext>();

                var runningLogs = await db.MarketSyncLogs
                    .Where(l => l.Status == "Running")
                    .ToListAsync(ct);

                if (runningLogs.Count == 0)
                {
                    return;
                }

                // A Running log whose per-company app lock can still be grabbed
                // has no live process holding it — therefore orphaned. Try the
                // lock per company and release immediately; a held lock means a
                // sync is genuinely still mid-flight, so that log must be left
                // alone.
                var orphaned = new List<BranoRel.Domain.Entities.Accounting.MarketSyncLog>();
                foreach (var companyLogs in runningLogs.GroupBy(l => l.CompanyId))
                {
                    var lockName = TriggerMarketSyncNowCommandHandler.MarketSyncLockName(companyLogs.Key);
                    // A timeout of 0 means the probe never waits: a null result means another
                    // holder owns the lock, and disposing a non-null probe releases it straight
                    // away.
                    await using var probe = await SqlAppLock.TryAcquireAsync(db.Database, lockName, 0, ct);
                    if (probe is not null)
                    {
                        orphaned.AddRange(companyLogs);
                    }
                }

                if (orphaned.Count == 0)
                {
                    return;
                }

                foreach (var log in orphaned)
                {
                    // Pass the log's existing counters/details through so only
                    // the status and error message change.
                    log.Complete(
                        "Interrupted",
                        log.RecordsProcessed,
                        log.RecordsSucceeded,
                        log.RecordsFailed,
                        "This sync was still in progress when the application was restarted.",
                        log.DetailsJson);
                }

                // One save for all orphaned logs, so a failure leaves every one of them Running
                // rather than only some.
                await db.SaveChangesAsync(ct);
                _logger.LogInformation("Recovered {Count} orphaned MarketConnect sync log(s).", orphaned.Count);
            }
            catch (Exception ex)
            {
                // Recovery is best-effort hygiene; a failure here must not block
                // the service from starting.
                _logger.LogError(ex, "Failed to recover orphaned MarketConnect sync logs on startup.");
            }
        }

        /// <summary>
        /// Starts each due company's sync as a fire-and-forget task and returns without waiting, so
        /// one slow company never delays the next cycle.
        /// </summary>
        private async Task ProcessDueSyncsAsync(CancellationToken stoppingToken)
        {
            using var scope = _serviceProvider.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<IApplicationDbContext>();

            // Select sync configurations where automatic synchronization is enabled
            var configsList = await db.MarketSyncConfigurations
                .AsNoTracking()
                .Where(c => c.AutoSyncEnabled)
                .ToListAsync(stoppingToken);

            // Taken once so every config in this pass is judged against the same instant.
            var now = DateTime.UtcNow;

            foreach (var config in configsList)
            {
                if (stoppingToken.IsCancellationRequested) break;

                // A config that has never synced is always due; otherwise it is due once the
                // interval has passed, e.g. last sync 14:00 with a 15-minute interval is due from
                // 14:15.
                var isDue = !config.LastSyncTime.HasValue ||
                            (now - config.LastSyncTime.Value).TotalMinutes >= config.SyncIntervalMinutes;

                if (isDue)
                {
                    // Skip if a sync is already running for this company
                    if (!_activeSyncs.TryAdd(config.CompanyId, 0))
                    {
                        _logger.LogDebug("MarketConnect sync already in progress for company {CompanyId}, skipping cycle.", config.CompanyId);
                        continue;
                    }

                    // Discarded task: its exceptions are caught inside, since nothing observes
                    // them otherwise.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // Own scope because the outer scope and its context are disposed when
                            // this method returns, while the task may still be running.
                            using var innerScope = _serviceProvider.CreateScope();
                            var mediator = innerScope.ServiceProvider.GetRequiredService<IMediator>();

                            _logger.LogInformation("Triggering scheduled MarketConnect sync for company {CompanyId}", config.CompanyId);
                            
                            var command = new TriggerMarketSyncNowCommand(
                                config.CompanyId, 
                                TriggerType: "Scheduled", 
                                SyncModule: "All");
                                
                            // The command uses the same lock name the startup recovery probes, so
                            // a run in progress blocks recovery of its log.
                            await mediator.Send(command, stoppingToken);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Scheduled MarketConnect sync failed for company {CompanyId}", config.CompanyId);
                        }
                        finally
                        {
                            // In finally so a failed or cancelled sync frees the company for the
                            // next cycle; without it the company would be skipped until restart.
                            _activeSyncs.TryRemove(config.CompanyId, out _);
                        }
                    }, stoppingToken);
                }
            }
        }
    }
}
