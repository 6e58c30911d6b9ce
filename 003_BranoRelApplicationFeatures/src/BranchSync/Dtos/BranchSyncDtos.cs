/*
 * Defines the records returned by sync push and health endpoints.
 */
namespace BranoRel.Application.Features.BranchSync.Dtos;

/// <summary>
/// FailedEventIds and ApplyErrors map event ids to message text; ApplyErrors defaults to null, so
/// callers may omit it.
/// </summary>
public record BranchSyncPushResponse(
    List<Guid> AcknowledgedEventIds,
    Dictionary<Guid, string> FailedEventIds,
    long LatestServerSequence,
    DateTimeOffset ProcessedAtUtc,
    Dictionary<Guid, string>? ApplyErrors = null
);


/// <summary>
/// Şube sync sağlık kontrolü için DTO (Push/Pull dışındaki endpointler).
/// </summary>
public record BranchSyncHealthDto(
    Guid BranchId,
    string BranchCode,
    string BranchName,
    bool IsActive,
    int PendingOutboxCount,
    int DeadLetterCount,
    DateTimeOffset? LastSyncAtUtc,
    string SyncStatus
);
