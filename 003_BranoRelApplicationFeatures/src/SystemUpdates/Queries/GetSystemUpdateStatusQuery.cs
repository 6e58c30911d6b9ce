/*
 * Reports the newest system update job by start time, and before returning it marks as failed, and
 * saves, a job still outside Completed or Failed fifteen minutes after it started, so a hung run
 * stops showing as in progress.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.SystemUpdates.Dtos;
using BranoRel.Domain.Entities.SystemAdmin;
using Microsoft.EntityFrameworkCore;
using MediatR;

namespace BranoRel.Application.Features.SystemUpdates.Queries;

public record GetSystemUpdateStatusQuery : IRequest<SystemUpdateJobDto?>;

public class GetSystemUpdateStatusQueryHandler : IRequestHandler<GetSystemUpdateStatusQuery, SystemUpdateJobDto?>
{
    private readonly IApplicationDbContext _db;
    public GetSystemUpdateStatusQueryHandler(IApplicationDbContext db) { _db = db; }

    public async Task<SystemUpdateJobDto?> Handle(GetSystemUpdateStatusQuery request, CancellationToken ct)
    {
        var job = await _db.SystemUpdateJobs
            .OrderByDescending(j => j.StartedAtUtc)
            .FirstOrDefaultAsync(ct);

        // Auto-reset stale/hung jobs that are stuck in an intermediate state for over 15 minutes
        if (job is { Status: not SystemUpdateStatus.Completed and not SystemUpdateStatus.Failed })
        {
            // The cutoff is measured from the start time, not from any later activity, so a job
            // started 16 minutes ago is failed even if it is still progressing.
            if (job.StartedAtUtc < DateTimeOffset.UtcNow.AddMinutes(-15))
            {
                job.Fail("Update operation timed out or was interrupted.");
                await _db.SaveChangesAsync(ct);
            }
        }

        // With no jobs recorded this returns null rather than throwing.
        return job is null ? null : BranoRel.Application.Features.SystemUpdates.Commands.TriggerPublishUpdateCommandHandler.ToDto(job);
    }
}
