/*
 * Handles the request to start a system publish and update, turning it into a persisted job that a
 * background orchestrator then runs. The handler refuses to start while any job is neither
 * Completed nor Failed, resolves the signed-in user, and picks the target version from the request
 * or from the latest completed job. It saves the job first, then broadcasts an "UpdateStarted"
 * notice, queues the orchestrator by job id and returns the job as a DTO.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.SystemUpdates.Dtos;
using BranoRel.Domain.Entities.Identity;
using BranoRel.Domain.Entities.SystemAdmin;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;

namespace BranoRel.Application.Features.SystemUpdates.Commands;

/// <summary>
/// Starts a new publish + update of the system. Returns the newly-created job.
/// <paramref name="Version"/> is optional; when omitted the next patch (or
/// <c>v2.0.1</c> for the very first release) is computed server-side.
/// </summary>
public record TriggerPublishUpdateCommand(string? Version = null, string? ReleaseNotes = null)
    : IRequest<SystemUpdateJobDto>;

public class TriggerPublishUpdateCommandHandler : IRequestHandler<TriggerPublishUpdateCommand, SystemUpdateJobDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly ISystemUpdateOrchestrator _orchestrator;
    private readonly ISystemNotificationBroadcaster _broadcaster;

    public TriggerPublishUpdateCommandHandler(
        IApplicationDbContext db,
        ICurrentUserService currentUser,
        ISystemUpdateOrchestrator orchestrator,
        ISystemNotificationBroadcaster broadcaster)
    {
        _db = db;
        _currentUser = currentUser;
        _orchestrator = orchestrator;
        _broadcaster = broadcaster;
    }

    public async Task<SystemUpdateJobDto> Handle(TriggerPublishUpdateCommand request, CancellationToken ct)
    {
        // A caller with no user id is rejected before any database work is done.
        if (_currentUser.UserId is not { } userId)
            throw new ValidationException("You must be signed in to publish an update.");

        // Any status other than Completed or Failed counts as in progress, so only one job can be
        // active at a time.
        var changesInProgress = await _db.SystemUpdateJobs
            .AnyAsync(j => j.Status != SystemUpdateStatus.Completed && j.Status != SystemUpdateStatus.Failed, ct);

        if (changesInProgress)
            throw new ConflictException("A publish/update is already in progress. Wait for it to finish before starting another.");

        var user = await _db.Users.FirstOrDefaultAsync(u => u.Id == userId, ct)
            ?? throw new NotFoundException("User", userId);

        // Completed jobs with a blank version are skipped; a job with no completion time is
        // ordered by its start time instead.
        var lastUpdated = await _db.SystemUpdateJobs
            .Where(j => j.Status == SystemUpdateStatus.Completed && !string.IsNullOrEmpty(j.Version))
            .OrderByDescending(j => j.CompletedAtUtc ?? j.StartedAtUtc)
            .FirstOrDefaultAsync(ct);

        var targetVersion = ResolveVersion(request.Version, lastUpdated?.Version);

        var job = new SystemUpdateJob(userId, user.FullName, targetVersion, request.ReleaseNotes);
        _db.SystemUpdateJobs.Add(job);
        // Saved before the broadcast and the queue call so the job's row is stored before clients
        // hear of it or the orchestrator is handed its id.
        await _db.SaveChangesAsync(ct);

        await _broadcaster.BroadcastAsync(new SystemNotificationDto(
            "UpdateStarted",
            job.Id,
            $"{user.FullName} has initiated a software update ({targetVersion}). All data is being backed up safely. Please finish and save any open entries.",
            userId,
            user.FullName,
            DateTimeOffset.UtcNow,
            targetVersion,
            "Preparing system and creating safety backups"), ct);

        // Only queues the run, so the DTO returned below reflects the job's state as first saved.
        _orchestrator.QueueRun(job.Id);

        return ToDto(job);
    }

    /// <summary>Bumps the patch number of a <c>vMAJOR.MINOR.PATCH</c>, seeding <c>v2.0.1</c> for the first ever release.</summary>
    public static string ResolveVersion(string? requestedVersion, string? previousVersion)
    {
        if (!string.IsNullOrWhiteSpace(requestedVersion))
        {
            // An explicit version is used as given, apart from trimming and a 'v' prefix: " 3.0.0
            // " becomes "v3.0.0", while "V3.0.0" keeps its capital.
            var trimmed = requestedVersion.Trim();
            return trimmed.StartsWith('v') || trimmed.StartsWith('V') ? trimmed : $"v{trimmed}";
        }

        if (string.IsNullOrWhiteSpace(previousVersion))
            return "v2.0.1";

        // Only a leading v or V is removed before splitting on dots.
        var parts = previousVersion.TrimStart('v', 'V').Split('.');
        // Needs exactly three integer parts, so "v2.0" or "v2.0.1-rc" fail and fall through to
        // "v2.0.1".
        if (parts.Length == 3
            && int.TryParse(parts[0], out var major)
            && int.TryParse(parts[1], out var minor)
            && int.TryParse(parts[2], out var patch))
        {
            // Only the patch is bumped and numbers are not zero-padded, so "v2.3.9" becomes
            // "v2.3.10".
            return $"v{major}.{minor}.{patch + 1}";
        }

        return "v2.0.1";
    }

    /// <summary>
    /// Also used by other code in the assembly, as it is internal rather than private.
    /// </summary>
    internal static SystemUpdateJobDto ToDto(SystemUpdateJob job) => new(
        job.Id,
        job.InitiatedByUserId,
        job.InitiatedByUserName,
        job.Status,
        job.StartedAtUtc,
        job.CompletedAtUtc,
        job.CurrentStep,
        job.LogText,
        job.ErrorMessage,
        job.BackendRestartApplied,
        job.Version,
        job.ReleaseNotes,
        job.BackupPath);
}
