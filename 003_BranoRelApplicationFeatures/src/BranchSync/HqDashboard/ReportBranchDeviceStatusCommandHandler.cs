using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Services;
using BranoRel.Domain.Entities.MultiBranch;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.HqDashboard;

/// <summary>Receives a branch's device-level snapshot (health, app version, outbox counters, hold state)
/// and upserts the single <see cref="BranchDeviceStatus"/> row per branch.</summary>
public sealed class ReportBranchDeviceStatusCommandHandler : IRequestHandler<ReportBranchDeviceStatusCommand, bool>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public ReportBranchDeviceStatusCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<bool> Handle(ReportBranchDeviceStatusCommand request, CancellationToken ct)
    {
        // The guard's credential is needed here, not just the check, because its id keys the
        // status row.
        var (_, credential) = await BranchCallerGuard.EnsureAsync(_db, _currentUser, request.CompanyId, request.BranchId, ct);

        // The credential row is the natural anchor — one device per branch, so its id is ours too.
        var status = await _db.BranchDeviceStatuses.FirstOrDefaultAsync(s => s.Id == credential.Id, ct);
        // First report from this branch creates the row; later reports update it in place, keeping
        // one row per branch.
        if (status is null)
        {
            status = BranchDeviceStatus.Create(credential.Id, request.CompanyId, request.BranchId);
            _db.BranchDeviceStatuses.Add(status);
        }

        var s = request.Status;
        // The server clock stamps the report, not the branch's own LastSentAtUtc, so receipt time
        // is comparable across branches.
        status.Report(s.AppVersion, s.MachineName, s.OsDescription, s.PendingToSend, s.FailedToSend,
            s.StoppedToSend, s.OnHold, s.LastSentAtUtc, s.LastProblem, DateTimeOffset.UtcNow);

        await _db.SaveChangesAsync(ct);
        return true;
    }
}
