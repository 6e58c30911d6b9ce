/*
 * Builds the version summary for system updates. It reads the newest completed job that recorded a
 * version, the newest job still in progress, and the count of completed jobs. A stale in-progress
 * job is marked failed and saved before the summary is built, so this read can also write. The
 * available-version value and the job mapping come from static helpers on
 * TriggerPublishUpdateCommandHandler.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.SystemUpdates.Commands;
using BranoRel.Application.Features.SystemUpdates.Dtos;
using BranoRel.Domain.Entities.SystemAdmin;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.SystemUpdates.Queries;

public class GetSystemVersionInfoQueryHandler : IRequestHandler<GetSystemVersionInfoQuery, SystemVersionInfoDto>
{
    private readonly IApplicationDbContext _db;

    public GetSystemVersionInfoQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<SystemVersionInfoDto> Handle(GetSystemVersionInfoQuery request, CancellationToken ct)
    {
        // Ordering falls back to StartedAtUtc when CompletedAtUtc is null, so a completed job with
        // no completion time still ranks by its start.
        var lastCompleted = await _db.SystemUpdateJobs
            .Where(j => j.Status == SystemUpdateStatus.Completed && !string.IsNullOrEmpty(j.Version))
            .OrderByDescending(j => j.CompletedAtUtc ?? j.StartedAtUtc)
            .FirstOrDefaultAsync(ct);

        // Any status other than Completed or Failed counts as active.
        var activeJob = await _db.SystemUpdateJobs
            .Where(j => j.Status != SystemUpdateStatus.Completed && j.Status != SystemUpdateStatus.Failed)
            .OrderByDescending(j => j.StartedAtUtc)
            .FirstOrDefaultAsync(ct);

        // Safety check for zombie jobs (15 minutes timeout for any active operation)
        if (activeJob is not null)
        {
            if (activeJob.StartedAtUtc < DateTimeOffset.UtcNow.AddMinutes(-15))
            {
                activeJob.Fail("Update operation timed out or was interrupted.");
                await _db.SaveChangesAsync(ct);
                // Clearing the variable makes this same response report no active update.
                activeJob = null;
            }
        }

        var totalUpdates = await _db.SystemUpdateJobs
            .CountAsync(j => j.Status == SystemUpdateStatus.Completed, ct);

        var currentVersion = lastCompleted?.Version ?? "v2.0.0";
        var availableVersion = TriggerPublishUpdateCommandHandler.ResolveVersion(null, currentVersion);

        return new SystemVersionInfoDto(
            CurrentVersion: currentVersion,
            AvailableVersion: availableVersion,
            LastUpdatedAtUtc: lastCompleted?.CompletedAtUtc,
            LastUpdatedByUserName: lastCompleted?.InitiatedByUserName,
            TotalUpdates: totalUpdates,
            HasActiveUpdate: activeJob is not null,
            ActiveJob: activeJob is not null ? TriggerPublishUpdateCommandHandler.ToDto(activeJob) : null);
    }
}
