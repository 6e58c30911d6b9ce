/*
 * Declares the contracts the sync engine depends on and exposes. They are a persistent store for
 * queued changes, per-company state, conflicts and logs; a resolver that compares local and remote
 * payloads for one entity; and the engine surface itself.
 */
using ElraTro.Desktop.Client.Models;

namespace ElraTro.Desktop.Sync.Services;

public interface ISyncChangeStore
{
    Task<SyncChange> RecordChangeAsync(Guid companyId, string entityName, Guid entityId, SyncOperation operation, string payloadJson, Guid deviceId, string? rowVersionHash = null, long? baseServerSequence = null);
    /// <summary>
    /// The engine passes 500 when checking pulls for conflicts and 100 when choosing what to push.
    /// </summary>
    Task<IReadOnlyList<SyncChange>> GetPendingChangesAsync(Guid companyId, int maxCount = 100);
    Task MarkChangesAckedAsync(IEnumerable<long> changeIds);
    Task MarkChangesConflictAsync(IEnumerable<long> changeIds, string reason);
    Task MarkChangeFailedAsync(long changeId, string error);
    Task<SyncState> GetOrCreateSyncStateAsync(Guid companyId);
    Task UpdateSyncStateAsync(SyncState state);
    /// <summary>
    /// Callers that omit the flag, such as SyncEngine.GetConflictsAsync, get the default true and
    /// so ask only for unresolved conflicts.
    /// </summary>
    Task<IReadOnlyList<SyncConflict>> GetConflictsAsync(Guid companyId, bool unresolvedOnly = true);
    Task<SyncConflict?> GetConflictByIdAsync(Guid conflictId);
    Task SaveConflictAsync(SyncConflict conflict);
    Task ResolveConflictAsync(Guid conflictId, SyncResolution resolution, string? resolutionNotes = null);
    Task AddLogEntryAsync(SyncLogEntry entry);
    Task<IReadOnlyList<SyncLogEntry>> GetRecentLogsAsync(Guid companyId, int limit = 50);
}

/// <summary>
/// SyncEngine calls only EvaluateAndResolve, passing null as the base payload, and it does not read
/// the tuple's ResolvedPayloadJson.
/// </summary>
public interface ISyncConflictResolver
{
    bool IsImmutableUnionEntity(string entityName);
    bool CanAutoMerge(string entityName);
    (bool HasConflict, SyncConflict? ConflictRecord, string ResolvedPayloadJson) EvaluateAndResolve(Guid companyId, string entityName, Guid entityId, string localJson, string remoteJson, string? baseJson);
}

public interface ISyncEngine
{
    Guid DeviceId { get; }
    string? CloudBaseUrl { get; set; }
    bool IsConnected { get; }
    Task<SyncDeviceRegistration> RegisterDeviceAsync(string cloudBaseUrl, string machineName, string? deviceLabel = null, CancellationToken ct = default);
    Task<SyncPullResponse> PullChangesAsync(Guid companyId, CancellationToken ct = default);
    Task<SyncPushResponse> PushChangesAsync(Guid companyId, CancellationToken ct = default);
    /// <summary>
    /// In SyncEngine this returns false only when the company is paused; transfer errors surface as
    /// exceptions.
    /// </summary>
    Task<bool> RunSyncCycleAsync(Guid companyId, CancellationToken ct = default);
    Task<SyncState> GetSyncStateAsync(Guid companyId);
    Task<IReadOnlyList<SyncConflict>> GetConflictsAsync(Guid companyId);
    Task ResolveConflictAsync(Guid conflictId, SyncResolution resolution, string? resolutionNotes = null);
    Task PauseSyncAsync(Guid companyId, TimeSpan duration);
    Task ResumeSyncAsync(Guid companyId);
    Task<IReadOnlyList<SyncLogEntry>> GetRecentLogsAsync(Guid companyId);
}
