/*
 * Immutable records that carry system update job details, a version summary and update
 * notifications out of the application layer. SystemVersionInfoDto nests a SystemUpdateJobDto for
 * a job still in progress.
 */
using BranoRel.Domain.Entities.SystemAdmin;

namespace BranoRel.Application.Features.SystemUpdates.Dtos;

public record SystemUpdateJobDto(
    Guid Id,
    Guid InitiatedByUserId,
    string InitiatedByUserName,
    SystemUpdateStatus Status,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset? CompletedAtUtc,
    string? CurrentStep,
    string? LogText,
    string? ErrorMessage,
    bool BackendRestartApplied,
    string? Version,
    string? ReleaseNotes,
    string? BackupPath);

public record SystemVersionInfoDto(
    string CurrentVersion,
    string AvailableVersion,
    DateTimeOffset? LastUpdatedAtUtc,
    string? LastUpdatedByUserName,
    int TotalUpdates,
    bool HasActiveUpdate,
    SystemUpdateJobDto? ActiveJob);

/// <summary>
/// Version and CurrentStep default to null, so callers may leave them out when building a
/// notification.
/// </summary>
public record SystemNotificationDto(
    string Type,
    Guid JobId,
    string? Message,
    Guid InitiatedByUserId,
    string InitiatedByUserName,
    DateTimeOffset TimestampUtc,
    string? Version = null,
    string? CurrentStep = null);
