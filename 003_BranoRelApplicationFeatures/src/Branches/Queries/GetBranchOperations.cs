/*
 * Builds a per-company branch operations dashboard. It confirms the company exists, loads its
 * branches ordered by code, and runs three aggregate queries: master data deliveries whose package
 * is not superseded, ingestion envelope totals and failures grouped by source branch, and the
 * newest failure messages. These are joined in memory by branch id into one health row per branch.
 * Each row classifies sync freshness and schema compatibility while healthy, warning and critical
 * tallies are kept. Totals are summed from the aggregates and returned with the rows.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Shared.Exceptions;
using BranoRel.Domain.Entities.Accounting;
namespace BranoRel.Application.Features.Branches.Queries;
public class GetBranchOperationsDashboardQueryHandler : IRequestHandler<GetBranchOperationsDashboardQuery, BranchOperationsDashboardDto>
{
    // Drain rule: schema version this build supports.
    // Bump this constant whenever the sync payload schema changes.
    public const int CurrentSupportedSchemaVersion = 2;

    private readonly IApplicationDbContext _db;

    public GetBranchOperationsDashboardQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<BranchOperationsDashboardDto> Handle(GetBranchOperationsDashboardQuery request, CancellationToken cancellationToken)
    {
        // The lookup only guards existence: an unknown company id throws NotFoundException before
        // any branch data is read.
        var company = await _db.Companies.AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException("Company", request.CompanyId);

        var branches = await _db.Branches.AsNoTracking()
            .Where(b => b.CompanyId == request.CompanyId)
            .OrderBy(b => b.BranchCode)
            .ToListAsync(cancellationToken);

        // The branch id list feeds the Contains filter for deliveries; with no branches the
        // delivery dictionary simply ends up empty.
        var branchIds = branches.Select(b => b.Id).ToList();

        // Non-superseded master data deliveries per branch
        var hqCountByBranch = await _db.MasterBranchDeliveries.AsNoTracking()
            .Where(d => branchIds.Contains(d.BranchId) && d.Package!.Status != MasterPackageStatus.Superseded)
            .GroupBy(d => d.BranchId)
            .Select(g => new
            {
                BranchId = g.Key,
                Count = g.Count(),
            })
            .ToDictionaryAsync(g => g.BranchId, g => g.Count, cancellationToken);

        // Outbox items per branch (all ingestion envelopes of the company)
        var pendingOutboxByBranch = await _db.SyncIngestionEnvelopes.AsNoTracking()
            .Where(e => e.CompanyId == request.CompanyId)
            .GroupBy(e => e.SourceBranchId)
            .Select(g => new
            {
                BranchId = g.Key,
                TotalCount = g.Count(),
                ErrorCount = g.Count(x => x.Status == "Failed"),
            })
            .ToListAsync(cancellationToken);

        // Most-recent error message per branch (errors in ingestion log)
        var lastErrors = await _db.SyncIngestionEnvelopes.AsNoTracking()
            .Where(e => e.CompanyId == request.CompanyId && e.Status == "Failed" && e.ErrorMessage != null)
            .OrderByDescending(e => e.ServerSequence)
            .Select(e => new { e.SourceBranchId, e.ErrorMessage })
            .Take(500)
            .ToListAsync(cancellationToken);

        // Because lastErrors is sorted by ServerSequence descending, First() in each group is that
        // branch's highest-sequence failure. A branch whose failures all fall outside the 500
        // newest gets no message even though its ErrorCount still counts them.
        var lastErrorByBranch = lastErrors
            .GroupBy(e => e.SourceBranchId)
            .ToDictionary(g => g.Key, g => g.First().ErrorMessage);

        // Only source branches that have envelopes get an entry, so branches without any resolve
        // to null below and report zero counts. Envelopes from source ids outside the loaded
        // branch list never appear in a row but still enter the totals.
        var outboxLookup = pendingOutboxByBranch.ToDictionary(
            c => c.BranchId,
            c => new { c.TotalCount, c.ErrorCount, LastErrorMessage = lastErrorByBranch.GetValueOrDefault(c.BranchId) });

        // Captured once so every branch's elapsed time is measured against the same instant.
        var now = DateTimeOffset.UtcNow;
        var health = new List<BranchOperationHealthDto>();
        var healthyCount = 0;
        var warningCount = 0;
        var criticalCount = 0;

        foreach (var branch in branches)
        {
            var hqCount = hqCountByBranch.GetValueOrDefault(branch.Id, 0);
            var outbox = outboxLookup.GetValueOrDefault(branch.Id);
            var outboxCount = outbox?.TotalCount ?? 0;
            var errorCount = outbox?.ErrorCount ?? 0;
            var lastError = outbox?.LastErrorMessage;

            string syncHealth;
            // Order of checks matters: headquarters is classified first, so it counts as healthy
            // whatever its activation status or last sync time. Any non-Active branch lands in
            // "Suspended" and adds to none of the three tallies.
            if (branch.IsHeadquarters)
            {
                syncHealth = "HQ Online";
                healthyCount++;
            }
            else if (branch.ActivationStatus != BranchActivationStatus.Active)
            {
                syncHealth = "Suspended";
            }
            else if (branch.LastSyncAtUtc == null)
            {
                syncHealth = "Never Connected";
                criticalCount++;
            }
            else
            {
                // Example: a last sync 45 minutes ago gives TotalMinutes 45, above 30, and
                // TotalHours 0.75, within 2, so "Warning". Three hours gives "Critical". Exactly
                // 30 minutes is still "Healthy".
                var elapsed = now - branch.LastSyncAtUtc.Value;
                if (elapsed.TotalMinutes <= 30)
                {
                    syncHealth = "Healthy";
                    healthyCount++;
                }
                else if (elapsed.TotalHours <= 2)
                {
                    syncHealth = "Warning";
                    warningCount++;
                }
                else
                {
                    syncHealth = "Critical";
                    criticalCount++;
                }
            }

            // Drain rule
            string compatibility;
            // With the constant at 2, a branch reporting 1 gets "Upgrade Required" and one
            // reporting 3 gets "Unsupported New Schema". Headquarters is classified the same way.
            if (branch.SyncSchemaVersion == CurrentSupportedSchemaVersion)
                compatibility = "Compatible";
            else if (branch.SyncSchemaVersion < CurrentSupportedSchemaVersion)
                compatibility = "Upgrade Required";
            else
                compatibility = "Unsupported New Schema";

            health.Add(new BranchOperationHealthDto(
                branch.Id,
                branch.BranchCode,
                branch.BranchName,
                branch.IsHeadquarters,
                branch.ActivationStatus,
                branch.SyncSchemaVersion,
                compatibility,
                branch.LastSyncAtUtc,
                syncHealth,
                hqCount,
                outboxCount,
                errorCount,
                lastError));
        }

        // Sums the non-superseded delivery counts over the company's branches, matching the
        // per-row hqCount values.
        var totalHqDataPending = hqCountByBranch.Values.Sum();
        var totalOutboxPending = pendingOutboxByBranch.Sum(i => i.TotalCount);
        var totalOutboxErrors = pendingOutboxByBranch.Sum(i => i.ErrorCount);

        // SuspendedBranchesCount counts only the Suspended status. Rows labelled "Suspended" cover
        // every non-Active, non-headquarters branch, so the two figures can differ.
        return new BranchOperationsDashboardDto(
            request.CompanyId,
            branches.Count,
            ActiveBranchesCount: branches.Count(b => b.ActivationStatus == BranchActivationStatus.Active),
            SuspendedBranchesCount: branches.Count(b => b.ActivationStatus == BranchActivationStatus.Suspended),
            HealthyAgentsCount: healthyCount,
            WarningAgentsCount: warningCount,
            CriticalAgentsCount: criticalCount,
            TotalPendingMasterPackages: totalHqDataPending,
            TotalIngestedTransactions: totalOutboxPending,
            TotalSyncErrors: totalOutboxErrors,
            CurrentSupportedSchemaVersion,
            health);
    }
}
