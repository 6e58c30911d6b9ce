/*
 * Moves queued local changes and server changes for one company between this desktop and the
 * cloud, keeping per-company progress in the change store. PullChangesAsync reads server envelopes
 * after the stored sequence and asks the conflict resolver about any entity that also has a
 * pending local change. PushChangesAsync sends up to 100 pending changes and records the server's
 * verdict on each one. RunSyncCycleAsync runs pull and then push under an IsSyncing flag, and both
 * transfers write a timed log entry on success or failure before rethrowing errors.
 */
using System.Diagnostics;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Client.Models;
using System.Text.Json;

namespace ElraTro.Desktop.Sync.Services;

public class SyncEngine : ISyncEngine
{
    private readonly ISyncChangeStore _store;
    private readonly ISyncConflictResolver _conflictResolver;
    private readonly IElraTroClient _client;

    public string? CloudBaseUrl { get; set; }
    /// <summary>
    /// True once any non-blank URL is set; it reflects configuration only, with no check that the
    /// server can be reached.
    /// </summary>
    public bool IsConnected => !string.IsNullOrWhiteSpace(CloudBaseUrl);
    /// <summary>
    /// A new identifier is made for each engine instance, and no shown code reassigns it, so this
    /// value is sent as the device in every push request and registration.
    /// </summary>
    public Guid DeviceId { get; private set; } = Guid.NewGuid();

    public SyncEngine(ISyncChangeStore store, ISyncConflictResolver conflictResolver, IElraTroClient client)
    {
        _store = store;
        _conflictResolver = conflictResolver;
        _client = client;
    }

    public Task<SyncDeviceRegistration> RegisterDeviceAsync(string cloudBaseUrl, string machineName, string? deviceLabel = null, CancellationToken ct = default)
    {
        // Trailing slashes are stripped, so a value such as 'host/' is stored as 'host'. The
        // registration below is built locally from the current DeviceId and returned at once, with
        // no request made and ct unused.
        CloudBaseUrl = cloudBaseUrl.TrimEnd('/');
        return Task.FromResult(new SyncDeviceRegistration(DeviceId, machineName, deviceLabel ?? machineName, DateTimeOffset.UtcNow, true, Guid.NewGuid().ToString("N")));
    }

    public async Task<SyncPullResponse> PullChangesAsync(Guid companyId, CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        // State is read before the try block, so a store failure here escapes without writing a
        // failed-pull log entry.
        var state = await _store.GetOrCreateSyncStateAsync(companyId);
        
        try
        {
            // Request server changes since our last known sequence
            var pullResult = await _client.Sync.PullChangesAsync(companyId, state.LastPulledServerSequence, 500, ct);
            
            // Counts envelopes not blocked by a conflict, including those with no matching pending
            // change; the count feeds only the log entry.
            int appliedCount = 0;
            
            // Process incoming changes and detect conflicts
            foreach (var env in pullResult.Envelopes)
            {
                // Check if there are any local pending changes for the same entity
                var pending = await _store.GetPendingChangesAsync(companyId, 500);
                // A match needs both the entity name and the id to be equal. Only the first
                // pending change for that entity is compared, and only the first 500 pending
                // changes are searched.
                var conflictingPending = pending.FirstOrDefault(p => p.EntityName == env.EntityName && p.EntityId == env.EntityId);
                
                if (conflictingPending != null)
                {
                    // We must resolve conflict
                    var resolutionResult = _conflictResolver.EvaluateAndResolve(companyId, env.EntityName, env.EntityId, conflictingPending.PayloadJson, env.PayloadJson, null);
                    // When the resolver reports a conflict and supplies a record, the record is
                    // saved, the local change is flagged and the envelope's sequence is not
                    // recorded. A conflict reported without a record falls through and is counted
                    // as applied.
                    if (resolutionResult.HasConflict && resolutionResult.ConflictRecord != null)
                    {
                        await _store.SaveConflictAsync(resolutionResult.ConflictRecord);
                        await _store.MarkChangesConflictAsync(new[] { conflictingPending.Id }, "Conflicting remote change detected during pull");
                        continue; // Remote change blocked until conflict resolved
                    }
                }

                appliedCount++;
                // Progress follows the last envelope processed without a block: with envelopes 41,
                // 42 and 43 where 43 conflicts, the stored sequence ends at 42.
                state.LastPulledServerSequence = env.ServerSequence;
            }

            state.LastSuccessUtc = DateTimeOffset.UtcNow;
            // State is saved even when no envelope arrived, which refreshes LastSuccessUtc.
            await _store.UpdateSyncStateAsync(state);

            sw.Stop();
            await _store.AddLogEntryAsync(new SyncLogEntry(Guid.NewGuid(), DateTimeOffset.UtcNow, companyId, "Pull", appliedCount, "Success", sw.ElapsedMilliseconds, $"Pulled {appliedCount} changes from server (Seq: {state.LastPulledServerSequence})."));

            return pullResult;
        }
        catch (Exception ex)
        {
            sw.Stop();
            await _store.AddLogEntryAsync(new SyncLogEntry(Guid.NewGuid(), DateTimeOffset.UtcNow, companyId, "Pull", 0, "Failed", sw.ElapsedMilliseconds, "Pull failed: " + ex.Message));
            // A plain throw keeps the original stack trace for the caller after the failure has
            // been logged with zero changes.
            throw;
        }
    }

    public async Task<SyncPushResponse> PushChangesAsync(Guid companyId, CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        var state = await _store.GetOrCreateSyncStateAsync(companyId);

        var pending = await _store.GetPendingChangesAsync(companyId, 100);
        // With nothing to send, an empty result is returned without contacting the server, writing
        // a log entry or updating state.
        if (pending.Count == 0)
        {
            return new SyncPushResponse(Array.Empty<SyncPushResultItem>(), state.LastPulledServerSequence);
        }

        try
        {
            // Each item carries the local change id, which comes back as ClientChangeId in the
            // results and is used below to match them to pending rows.
            var pushItems = pending.Select(p => new SyncPushChangeItem(p.Id, p.EntityName, p.EntityId, p.Operation, p.BaseServerSequence, p.PayloadJson)).ToList();
            var pushReq = new SyncPushRequest(DeviceId, companyId, pushItems);

            var pushResponse = await _client.Sync.PushChangesAsync(pushReq, ct);

            // Update state and statuses based on server outcomes
            var ackedIds = new List<long>();
            // Results whose status is not Acked, Conflict or Rejected leave their change
            // untouched.
            foreach (var result in pushResponse.Results)
            {
                if (result.Status == SyncStatus.Acked)
                {
                    ackedIds.Add(result.ClientChangeId);
                }
                else if (result.Status == SyncStatus.Conflict)
                {
                    await _store.MarkChangesConflictAsync(new[] { result.ClientChangeId }, result.Reason ?? "Conflict reported by server");
                    
                    // Save as structured conflict record
                    var pendingItem = pending.FirstOrDefault(p => p.Id == result.ClientChangeId);
                    if (pendingItem != null)
                    {
                        // The record keeps the local payload and the server's version, or an empty
                        // string when the server sent none, and is stored as unresolved.
                        var conflictRecord = new SyncConflict
                        {
                            CompanyId = companyId,
                            EntityName = result.EntityName,
                            EntityId = result.EntityId,
                            LocalPayloadJson = pendingItem.PayloadJson,
                            RemotePayloadJson = result.ServerVersionJson ?? string.Empty,
                            ConflictType = SyncConflictType.VersionMismatch,
                            DetectedAtUtc = DateTimeOffset.UtcNow,
                            IsResolved = false
                        };
                        await _store.SaveConflictAsync(conflictRecord);
                    }
                }
                else if (result.Status == SyncStatus.Rejected)
                {
                    await _store.MarkChangeFailedAsync(result.ClientChangeId, result.Reason ?? "Rejected by server");
                }
            }

            if (ackedIds.Count > 0)
            {
                await _store.MarkChangesAckedAsync(ackedIds);
                // Acked ids are not assumed to arrive in order; with acks for 7, 12 and 9 the
                // stored value is 12.
                state.LastPushedChangeId = ackedIds.Max();
            }

            state.LastSuccessUtc = DateTimeOffset.UtcNow;
            await _store.UpdateSyncStateAsync(state);

            sw.Stop();
            // Success counts only acked changes, so 3 acked out of 5 pending logs 'Pushed 3 of 5'.
            await _store.AddLogEntryAsync(new SyncLogEntry(Guid.NewGuid(), DateTimeOffset.UtcNow, companyId, "Push", ackedIds.Count, "Success", sw.ElapsedMilliseconds, $"Pushed {ackedIds.Count} of {pending.Count} changes successfully."));

            return pushResponse;
        }
        catch (Exception ex)
        {
            sw.Stop();
            await _store.AddLogEntryAsync(new SyncLogEntry(Guid.NewGuid(), DateTimeOffset.UtcNow, companyId, "Push", 0, "Failed", sw.ElapsedMilliseconds, "Push failed: " + ex.Message));
            throw;
        }
    }

    public async Task<bool> RunSyncCycleAsync(Guid companyId, CancellationToken ct = default)
    {
        var state = await _store.GetOrCreateSyncStateAsync(companyId);
        // A paused company is skipped without touching IsSyncing, and the caller gets false.
        if (state.IsPaused)
        {
            return false;
        }

        state.IsSyncing = true;
        await _store.UpdateSyncStateAsync(state);

        try
        {
            // Pull runs first; if it throws, push is skipped and the exception propagates after
            // the finally block has cleared the flag.
            await PullChangesAsync(companyId, ct);
            await PushChangesAsync(companyId, ct);
            return true;
        }
        finally
        {
            state.IsSyncing = false;
            await _store.UpdateSyncStateAsync(state);
        }
    }

    public Task<SyncState> GetSyncStateAsync(Guid companyId) => _store.GetOrCreateSyncStateAsync(companyId);

    public Task<IReadOnlyList<SyncConflict>> GetConflictsAsync(Guid companyId) => _store.GetConflictsAsync(companyId);

    public Task ResolveConflictAsync(Guid conflictId, SyncResolution resolution, string? resolutionNotes = null) => _store.ResolveConflictAsync(conflictId, resolution, resolutionNotes);

    public async Task PauseSyncAsync(Guid companyId, TimeSpan duration)
    {
        var state = await _store.GetOrCreateSyncStateAsync(companyId);
        // The pause end is an absolute UTC time, computed as now plus the given duration.
        state.PausedUntilUtc = DateTimeOffset.UtcNow.Add(duration);
        await _store.UpdateSyncStateAsync(state);
    }

    public async Task ResumeSyncAsync(Guid companyId)
    {
        var state = await _store.GetOrCreateSyncStateAsync(companyId);
        state.PausedUntilUtc = null;
        await _store.UpdateSyncStateAsync(state);
    }

    public Task<IReadOnlyList<SyncLogEntry>> GetRecentLogsAsync(Guid companyId) => _store.GetRecentLogsAsync(companyId);
}
