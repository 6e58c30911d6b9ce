/*
 * Runs two on-demand, per-company reward-point sweeps on thread-pool tasks: a backfill that
 * accrues points for posted sales, POS and credit-note vouchers with no reward transaction yet,
 * and a recalculation that re-runs every sales-type voucher plus any voucher already on the points
 * ledger. Each service's Start claims a static per-company guard, seeds a Running progress record
 * and returns at once; RunAsync then sends one MediatR command per voucher from its own scope and
 * writes counters back through UpdateProgress. GetProgress reads the same static dictionary, so
 * callers poll it while the sweep runs and still see the final snapshot afterwards.
 */
using System.Collections.Concurrent;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Loyalty.Commands;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Loyalty;
using BranoRel.Domain.Enums;
using BranoRel.Application.Features.Loyalty.Common;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace BranoRel.Api.Services;

/// <summary>
/// Singleton host for the legacy reward-points backfill sweep.
/// Uses a per-company guard, a fresh <see cref="IServiceScope"/> per run and
/// in-memory progress; it is started on demand rather than running as a
/// periodic <c>BackgroundService</c>.
/// </summary>
public class RewardPointsBackfillService : IRewardPointsBackfillService
{
    /// <summary>
    /// Static, so the one-run-per-company guard holds across every instance of this class; the byte
    /// value is unused and only the key matters.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, byte> _activeRuns = new();
    /// <summary>
    /// Holds the latest progress per company; nothing here removes entries, so a finished run's
    /// snapshot stays readable until the next Start overwrites it.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, RewardPointsBackfillProgress> _progress = new();

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly Microsoft.Extensions.Logging.ILogger<RewardPointsBackfillService> _logger;

    public RewardPointsBackfillService(
        IServiceScopeFactory scopeFactory,
        Microsoft.Extensions.Logging.ILogger<RewardPointsBackfillService> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    public bool Start(Guid companyId)
    {
        // A second Start for a company whose run has not reached its finally block returns false
        // and leaves the current progress untouched.
        if (!_activeRuns.TryAdd(companyId, 0))
        {
            return false;
        }

        // Seeded before the task is queued so a GetProgress call made right after Start already
        // sees Running instead of null.
        _progress[companyId] = new RewardPointsBackfillProgress(
            RewardPointsBackfillStatus.Running, IsEnabled: true,
            Total: 0, Processed: 0, Accrued: 0, Skipped: 0,
            StartedAtUtc: DateTime.UtcNow, CompletedAtUtc: null, ErrorMessage: null);

        // Fire-and-forget with no cancellation token; the run outlives the calling request and
        // reports only through _progress and the log.
        _ = Task.Run(() => RunAsync(companyId));
        return true;
    }

    public RewardPointsBackfillProgress? GetProgress(Guid companyId)
    {
        return _progress.TryGetValue(companyId, out var progress) ? progress : null;
    }

    private async Task RunAsync(Guid companyId)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<IApplicationDbContext>();
            var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();

            // A disabled setting ends the run as Succeeded with IsEnabled false and Total 0, so
            // callers can tell "nothing to do" apart from a real sweep.
            var setting = await RewardPointsSettingsHelper.GetOrCreateAsync(db, companyId, CancellationToken.None);
            if (!setting.IsEnabled)
            {
                UpdateProgress(companyId, p => p with
                {
                    Status = RewardPointsBackfillStatus.Succeeded,
                    IsEnabled = false,
                    CompletedAtUtc = DateTime.UtcNow,
                });
                return;
            }

            // Resumable: skip any voucher that already has a
            // RewardPointTransaction row for this company.
            var alreadyProcessedVoucherIds = (await db.RewardPointTransactions
                .AsNoTracking()
                .Where(t => t.CompanyId == companyId && t.SourceVoucherId != null)
                .Select(t => t.SourceVoucherId!.Value)
                .Distinct()
                .ToListAsync())
                .ToHashSet();

            // Only Posted vouchers are candidates here, unlike the recalculation sweep, which
            // ignores status.
            var candidateVoucherIds = await db.Vouchers
                .AsNoTracking()
                .Where(v => v.CompanyId == companyId
                    && v.Status == VoucherStatus.Posted
                    && (v.VoucherType.Category == VoucherCategory.Sales
                        || v.VoucherType.Category == VoucherCategory.PosInvoice
                        || v.VoucherType.Category == VoucherCategory.CreditNote))
                .Select(v => v.Id)
                .ToListAsync();

            // A voucher with a transaction of any type is excluded, so re-running after a partial
            // or failed sweep picks up only the remainder.
            var pending = candidateVoucherIds.Where(id => !alreadyProcessedVoucherIds.Contains(id)).ToList();

            // Total is the pending count, not all candidates; for example, 100 candidates with 40
            // already on the ledger give Total 60.
            UpdateProgress(companyId, p => p with { Total = pending.Count });

            int processed = 0, accrued = 0, skipped = 0;
            foreach (var voucherId in pending)
            {
                try
                {
                    // The handler's boolean result decides the bucket: true counts as accrued,
                    // false as skipped.
                    bool earned = await mediator.Send(new AccrueRewardPointsCommand(companyId, voucherId));
                    if (earned) accrued++; else skipped++;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A failing voucher is counted as skipped and the loop moves on; cancellation
                    // is not caught here and falls through to the outer Failed branch.
                    skipped++;
                    _logger.LogWarning(ex, "Reward-points background backfill failed for voucher {VoucherId} in company {CompanyId} (skipped, sweep continues)", voucherId, companyId);
                }

                processed++;

                // Heartbeat progress every 10 items so the progress endpoint
                // isn't a single jump from 0 to Total.
                if (processed % 10 == 0 || processed == pending.Count)
                {
                    // With 25 pending vouchers, progress is published after items 10, 20 and 25.
                    var snapAccrued = accrued;
                    var snapSkipped = skipped;
                    var snapProcessed = processed;
                    UpdateProgress(companyId, p => p with { Processed = snapProcessed, Accrued = snapAccrued, Skipped = snapSkipped });
                }
            }

            // The final write sets all counters again, so the Succeeded snapshot is complete even
            // when the loop body never ran because nothing was pending.
            UpdateProgress(companyId, p => p with
            {
                Status = RewardPointsBackfillStatus.Succeeded,
                Processed = processed,
                Accrued = accrued,
                Skipped = skipped,
                CompletedAtUtc = DateTime.UtcNow,
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Reward-points background backfill sweep failed outright for company {CompanyId}", companyId);
            // Counters keep whatever the last heartbeat published; only status, message and
            // completion time change.
            UpdateProgress(companyId, p => p with
            {
                Status = RewardPointsBackfillStatus.Failed,
                ErrorMessage = ex.Message,
                CompletedAtUtc = DateTime.UtcNow,
            });
        }
        finally
        {
            // Releasing the guard in finally lets a new Start succeed after success or failure
            // alike.
            _activeRuns.TryRemove(companyId, out _);
        }
    }

    /// <summary>
    /// Does nothing if the company has no entry; the read-then-assign is not atomic, and concurrent
    /// writers for one company are kept out by the _activeRuns guard.
    /// </summary>
    private static void UpdateProgress(Guid companyId, Func<RewardPointsBackfillProgress, RewardPointsBackfillProgress> update)
    {
        if (_progress.TryGetValue(companyId, out var current))
        {
            _progress[companyId] = update(current);
        }
    }
}

/// <summary>
/// Singleton host for the historical reward-points recalculation sweep.
/// Same per-company guard, fresh <see cref="IServiceScope"/> and in-memory
/// progress as <see cref="RewardPointsBackfillService"/>; each voucher is
/// counted as adjusted, unchanged or skipped.
/// </summary>
public class RewardPointsRecalculationService : IRewardPointsRecalculationService
{
    /// <summary>
    /// Separate static dictionaries from the backfill service, so a backfill and a recalculation
    /// for the same company can run at the same time.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, byte> _activeRuns = new();
    private static readonly ConcurrentDictionary<Guid, RewardPointsRecalculationProgress> _progress = new();

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly Microsoft.Extensions.Logging.ILogger<RewardPointsRecalculationService> _logger;

    public RewardPointsRecalculationService(
        IServiceScopeFactory scopeFactory,
        Microsoft.Extensions.Logging.ILogger<RewardPointsRecalculationService> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    public bool Start(Guid companyId)
    {
        if (!_activeRuns.TryAdd(companyId, 0))
        {
            return false;
        }

        // Seeded before the task is queued, so GetProgress sees Running with zero counters
        // immediately; unlike the backfill there is no IsEnabled field.
        _progress[companyId] = new RewardPointsRecalculationProgress(
            RewardPointsRecalculationStatus.Running,
            Total: 0, Processed: 0, Adjusted: 0, Unchanged: 0, Skipped: 0,
            StartedAtUtc: DateTime.UtcNow, CompletedAtUtc: null, ErrorMessage: null);

        _ = Task.Run(() => RunAsync(companyId));
        return true;
    }

    public RewardPointsRecalculationProgress? GetProgress(Guid companyId)
    {
        return _progress.TryGetValue(companyId, out var progress) ? progress : null;
    }

    /// <summary>
    /// Unlike the backfill, this run does not check the reward-points setting and does not skip
    /// vouchers that already have transactions.
    /// </summary>
    private async Task RunAsync(Guid companyId)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<IApplicationDbContext>();
            var mediator = scope.ServiceProvider.GetRequiredService<MediatR.IMediator>();

            // Candidates = every Sales/POS/SalesReturn voucher UNION every
            // voucher that already has an Earn/ReturnReversal/VoucherDeleted
            // RewardPointTransaction for this company.
            var candidateVoucherIds = await db.Vouchers
                .AsNoTracking()
                .Where(v => v.CompanyId == companyId &&
                    (v.VoucherType.Category == VoucherCategory.Sales
                        || v.VoucherType.Category == VoucherCategory.PosInvoice
                        || v.VoucherType.Category == VoucherCategory.CreditNote))
                .Select(v => v.Id)
                .ToListAsync();

            // Ledger ids pull in vouchers that no longer match the category filter, including
            // those with no row in Vouchers, so their points can still be revisited.
            var ledgerVoucherIds = await db.RewardPointTransactions
                .AsNoTracking()
                .Where(t => t.CompanyId == companyId && t.SourceVoucherId != null
                    && (t.TransactionType == RewardPointTransactionType.Accrual
                        || t.TransactionType == RewardPointTransactionType.CreditNoteReversal
                        || t.TransactionType == RewardPointTransactionType.Recalculation))
                .Select(t => t.SourceVoucherId!.Value)
                .Distinct()
                .ToListAsync();

            // Union drops duplicates, so a voucher found by both queries is sent once; for
            // example, 50 candidates and 30 ledger ids with 20 in common give 60.
            var allIds = candidateVoucherIds.Union(ledgerVoucherIds).ToList();

            UpdateProgress(companyId, p => p with { Total = allIds.Count });

            int processed = 0, adjusted = 0, unchanged = 0, skipped = 0;
            foreach (var voucherId in allIds)
            {
                try
                {
                    var result = await mediator.Send(new RecalculateRewardPointsCommand(companyId, voucherId));
                    // Every voucher ends in exactly one bucket, so Processed always equals
                    // Adjusted plus Unchanged plus Skipped.
                    if (result.Adjusted) adjusted++; else unchanged++;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Per-voucher errors are counted as skipped and logged; an
                    // OperationCanceledException instead ends the whole sweep through the outer
                    // catch.
                    skipped++;
                    _logger.LogWarning(ex, "Reward-points recalculation failed for voucher {VoucherId} in company {CompanyId} (skipped, sweep continues)", voucherId, companyId);
                }

                processed++;

                // The same ten-item heartbeat as the backfill, with a last update on the final
                // voucher when the count is not a multiple of ten.
                if (processed % 10 == 0 || processed == allIds.Count)
                {
                    var snapAdjusted = adjusted;
                    var snapUnchanged = unchanged;
                    var snapSkipped = skipped;
                    var snapProcessed = processed;
                    UpdateProgress(companyId, p => p with { Processed = snapProcessed, Adjusted = snapAdjusted, Unchanged = snapUnchanged, Skipped = snapSkipped });
                }
            }

            // Repeating the counters here makes an empty sweep report Succeeded with Total 0 and
            // all counts 0.
            UpdateProgress(companyId, p => p with
            {
                Status = RewardPointsRecalculationStatus.Succeeded,
                Processed = processed,
                Adjusted = adjusted,
                Unchanged = unchanged,
                Skipped = skipped,
                CompletedAtUtc = DateTime.UtcNow,
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Reward-points recalculation sweep failed outright for company {CompanyId}", companyId);
            // Counters keep the last heartbeat values, so a caller can see how far the sweep got
            // before it failed.
            UpdateProgress(companyId, p => p with
            {
                Status = RewardPointsRecalculationStatus.Failed,
                ErrorMessage = ex.Message,
                CompletedAtUtc = DateTime.UtcNow,
            });
        }
        finally
        {
            // Runs on every exit path, so a thrown sweep cannot leave the company locked out of
            // later Starts.
            _activeRuns.TryRemove(companyId, out _);
        }
    }

    /// <summary>
    /// Only modifies an existing entry, which Start always creates before RunAsync begins.
    /// </summary>
    private static void UpdateProgress(Guid companyId, Func<RewardPointsRecalculationProgress, RewardPointsRecalculationProgress> update)
    {
        if (_progress.TryGetValue(companyId, out var current))
        {
            _progress[companyId] = update(current);
        }
    }
}
