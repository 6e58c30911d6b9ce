using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.MultiBranch;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.DataSafe;

/// <summary>
/// Answers one branch's own screen, always for the company and branch in the request.
/// </summary>
public class GetBranchDataSafeQueryHandler
    : IRequestHandler<GetBranchDataSafeQuery, BranchDataSafeStatusDto>
{
    private readonly IApplicationDbContext _db;
    private readonly IDataSafeStorage _storage;
    private readonly ICurrentUserService _currentUser;

    public GetBranchDataSafeQueryHandler(
        IApplicationDbContext db, IDataSafeStorage storage, ICurrentUserService currentUser)
    { _db = db; _storage = storage; _currentUser = currentUser; }

    public async Task<BranchDataSafeStatusDto> Handle(GetBranchDataSafeQuery request, CancellationToken ct)
    {
        // The newest thirty is more than any one screen shows and little
        // enough to load.
        var recent = await _db.BranchDataSafeBackups.AsNoTracking()
            .Where(x => x.CompanyId == request.CompanyId && x.BranchId == request.BranchId)
            .OrderByDescending(x => x.TakenAtUtc).Take(30)
            .ToListAsync(ct);

        // Recent is newest first, so the first Ready row is the latest success; one older than the
        // thirty loaded is not seen, leaving last null and the branch overdue.
        var last = recent.Where(r => r.Status == "Ready")
            .Select(r => (DateTimeOffset?)r.TakenAtUtc).FirstOrDefault();
        // No success at all counts as overdue, so a new branch shows as due until its first Ready
        // backup.
        var overdue = last is null || DateTimeOffset.UtcNow - last > DataSafeRules.StaleAfter;

        // Where the storage root lies is told only to someone who may manage
        // the branch — the screen is drawn without it otherwise.
        var canManage = _currentUser.HasPermission("Branches.Manage");
        // FreeBytes comes straight from the storage and may be null; the screen must draw without
        // it.
        return new BranchDataSafeStatusDto(
            request.BranchId,
            recent.Select(DataSafeData.ToDto).ToList(),
            last,
            overdue,
            _storage.FreeBytes(),
            canManage ? _storage.Location : null);
    }
}

/// <summary>Every machine's Data Safe at a glance — the hub's table for one
/// company. Nothing here waits for a machine to phone the hub: this reads what
/// the last backup wrote, and how long ago it was written.</summary>
public record GetDataSafeOverviewQuery(Guid CompanyId)
    : IRequest<List<DataSafeOverviewRowDto>>, ICompanyScopedRequest;

/// <summary>
/// Reads all of a company's Ready and Failed rows at once and groups them in memory, one row per
/// branch.
/// </summary>
public class GetDataSafeOverviewQueryHandler
    : IRequestHandler<GetDataSafeOverviewQuery, List<DataSafeOverviewRowDto>>
{
    private readonly IApplicationDbContext _db;
    public GetDataSafeOverviewQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<List<DataSafeOverviewRowDto>> Handle(GetDataSafeOverviewQuery request, CancellationToken ct)
    {
        // Only what this screen shows — the branch and the outcome of its last
        // attempt — keeps the query narrow.
        var rows = await _db.BranchDataSafeBackups.AsNoTracking()
            .Where(x => x.CompanyId == request.CompanyId
                     && (x.Status == "Ready" || x.Status == "Failed"))
            .Select(x => new
            {
                x.BranchId, x.Status, x.TakenAtUtc, x.SizeBytes, x.FailureReason
            })
            .ToListAsync(ct);

        // Read once so every branch in the table is judged against the same instant.
        var now = DateTimeOffset.UtcNow;
        // Only branches with a Ready or Failed row get a line; a branch with only other statuses,
        // or no backups, is absent from the overview.
        return rows.GroupBy(r => r.BranchId)
            .Select(g =>
            {
                // Unlike the branch screen, this counts every success the branch ever recorded,
                // not just the newest thirty.
                var ready = g.Where(r => r.Status == "Ready")
                    .OrderByDescending(r => r.TakenAtUtc).ToList();
                var last = ready.FirstOrDefault();
                // First() cannot throw because a group always has at least one row. Only Ready and
                // Failed rows were loaded, so other statuses never count as the last attempt.
                var lastAttempt = g.OrderByDescending(r => r.TakenAtUtc).First();
                // A failure reason is shown only when the newest attempt failed; a later success
                // hides earlier failures.
                return new DataSafeOverviewRowDto(
                    g.Key,
                    last?.TakenAtUtc,
                    last?.SizeBytes,
                    ready.Count,
                    last is null || now - last.TakenAtUtc > DataSafeRules.StaleAfter,
                    lastAttempt.Status == "Failed" ? lastAttempt.FailureReason : null);
            })
            .ToList();
    }
}
