/*
 * Keeps sync bookkeeping for the desktop client in process memory: outgoing entity changes,
 * per-company sync state, conflicts and log entries, all held in lists and a dictionary behind one
 * lock. Changes enter as Pending with increasing ids and are read back in id order for pushing.
 * They leave the pending set when marked acked or conflicted, while a failed push only bumps the
 * attempt count. Every method does its work synchronously inside the lock and returns an already
 * completed task. Cached counters on a company's state are recomputed from the lists whenever
 * changes or conflicts move, but only for companies whose state already exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ElraTro.Desktop.Client.Models;

namespace ElraTro.Desktop.Sync.Services;

public class InMemorySyncChangeStore : ISyncChangeStore
{
    /// <summary>
    /// Changes are records replaced in place with with-expressions, so list position stays fixed
    /// while status, attempts and error change.
    /// </summary>
    private readonly List<SyncChange> _changes = new();
    /// <summary>
    /// Keyed by company. An entry appears only after GetOrCreateSyncStateAsync or
    /// UpdateSyncStateAsync, and the count refreshes elsewhere skip companies with no entry.
    /// </summary>
    private readonly Dictionary<Guid, SyncState> _states = new();
    private readonly List<SyncConflict> _conflicts = new();
    private readonly List<SyncLogEntry> _logs = new();
    private readonly object _lock = new();
    /// <summary>
    /// Shared across all companies and only incremented under the lock, so the first change gets id
    /// 1 and ids follow recording order.
    /// </summary>
    private long _idCounter = 0;

    public Task<SyncChange> RecordChangeAsync(Guid companyId, string entityName, Guid entityId, SyncOperation operation, string payloadJson, Guid deviceId, string? rowVersionHash = null, long? baseServerSequence = null)
    {
        lock (_lock)
        {
            _idCounter++;
            var change = new SyncChange(
                Id: _idCounter,
                CompanyId: companyId,
                EntityName: entityName,
                EntityId: entityId,
                Operation: operation,
                RowVersionHash: rowVersionHash,
                BaseServerSequence: baseServerSequence,
                ChangedAtUtc: DateTimeOffset.UtcNow,
                DeviceId: deviceId,
                Status: SyncStatus.Pending,
                Attempts: 0,
                LastError: null,
                PayloadJson: payloadJson
            );
            _changes.Add(change);

            if (_states.TryGetValue(companyId, out var st))
            {
                // Recounts rather than adding one, so the value matches the list. A company
                // without a state entry gets no count here until GetOrCreateSyncStateAsync builds
                // one.
                st.PendingPushCount = _changes.Count(c => c.CompanyId == companyId && c.Status == SyncStatus.Pending);
            }

            return Task.FromResult(change);
        }
    }

    public Task<IReadOnlyList<SyncChange>> GetPendingChangesAsync(Guid companyId, int maxCount = 100)
    {
        lock (_lock)
        {
            // Id order is recording order, so the oldest pending changes go out first and maxCount
            // caps the batch. For example, with 250 pending and the default cap, only the 100
            // lowest ids are returned.
            return Task.FromResult<IReadOnlyList<SyncChange>>(
                _changes.Where(c => c.CompanyId == companyId && c.Status == SyncStatus.Pending)
                        .OrderBy(c => c.Id)
                        .Take(maxCount)
                        .ToList());
        }
    }

    public Task MarkChangesAckedAsync(IEnumerable<long> changeIds)
    {
        lock (_lock)
        {
            // A set gives constant-time lookups and folds duplicate ids. Ids that match no change
            // are ignored.
            var idSet = changeIds.ToHashSet();
            for (int i = 0; i < _changes.Count; i++)
            {
                if (idSet.Contains(_changes[i].Id))
                {
                    _changes[i] = _changes[i] with { Status = SyncStatus.Acked };
                }
            }
            // Acked changes leave the pending set, so the counters of every company with a state
            // entry are recomputed, not only the companies touched.
            RefreshPendingCounts();
            return Task.CompletedTask;
        }
    }

    public Task MarkChangesConflictAsync(IEnumerable<long> changeIds, string reason)
    {
        lock (_lock)
        {
            var idSet = changeIds.ToHashSet();
            for (int i = 0; i < _changes.Count; i++)
            {
                if (idSet.Contains(_changes[i].Id))
                {
                    // The reason is kept on the change itself. No SyncConflict record is created
                    // here.
                    _changes[i] = _changes[i] with { Status = SyncStatus.Conflict, LastError = reason };
                }
            }
            RefreshPendingCounts();
            return Task.CompletedTask;
        }
    }

    public Task MarkChangeFailedAsync(long changeId, string error)
    {
        lock (_lock)
        {
            // An unknown id does nothing.
            var idx = _changes.FindIndex(c => c.Id == changeId);
            if (idx >= 0)
            {
                var ch = _changes[idx];
                // Status stays Pending, so GetPendingChangesAsync returns the change again on the
                // next push; with Attempts at 2, one more failure makes it 3. No count refresh is
                // needed because the pending set is unchanged.
                _changes[idx] = ch with { Attempts = ch.Attempts + 1, LastError = error };
            }
            return Task.CompletedTask;
        }
    }

    public Task<SyncState> GetOrCreateSyncStateAsync(Guid companyId)
    {
        lock (_lock)
        {
            // A new state starts with both sequence markers at zero, but its counts come from
            // whatever changes and conflicts were recorded before it existed.
            if (!_states.TryGetValue(companyId, out var state))
            {
                state = new SyncState
                {
                    CompanyId = companyId,
                    LastPulledServerSequence = 0,
                    LastPushedChangeId = 0,
                    PendingPushCount = _changes.Count(c => c.CompanyId == companyId && c.Status == SyncStatus.Pending),
                    UnresolvedConflictCount = _conflicts.Count(c => c.CompanyId == companyId && !c.IsResolved)
                };
                _states[companyId] = state;
            }
            else
            {
                // An existing state keeps its sequence markers and only has its counts recomputed,
                // so the returned object matches the current lists.
                state.PendingPushCount = _changes.Count(c => c.CompanyId == companyId && c.Status == SyncStatus.Pending);
                state.UnresolvedConflictCount = _conflicts.Count(c => c.CompanyId == companyId && !c.IsResolved);
            }
            return Task.FromResult(state);
        }
    }

    public Task UpdateSyncStateAsync(SyncState state)
    {
        lock (_lock)
        {
            // Replaces the stored state wholesale, including its counts, which stay as the caller
            // set them until the next recount.
            _states[state.CompanyId] = state;
            return Task.CompletedTask;
        }
    }

    public Task<IReadOnlyList<SyncConflict>> GetConflictsAsync(Guid companyId, bool unresolvedOnly = true)
    {
        lock (_lock)
        {
            var query = _conflicts.Where(c => c.CompanyId == companyId);
            if (unresolvedOnly)
            {
                query = query.Where(c => !c.IsResolved);
            }
            // Newest conflicts come first.
            return Task.FromResult<IReadOnlyList<SyncConflict>>(query.OrderByDescending(c => c.DetectedAtUtc).ToList());
        }
    }

    public Task<SyncConflict?> GetConflictByIdAsync(Guid conflictId)
    {
        lock (_lock)
        {
            return Task.FromResult(_conflicts.FirstOrDefault(c => c.Id == conflictId));
        }
    }

    public Task SaveConflictAsync(SyncConflict conflict)
    {
        lock (_lock)
        {
            // Upsert by conflict Id: a matching Id replaces the stored conflict, otherwise the
            // conflict is appended.
            var idx = _conflicts.FindIndex(c => c.Id == conflict.Id);
            if (idx >= 0)
            {
                _conflicts[idx] = conflict;
            }
            else
            {
                _conflicts.Add(conflict);
            }

            if (_states.TryGetValue(conflict.CompanyId, out var st))
            {
                st.UnresolvedConflictCount = _conflicts.Count(c => c.CompanyId == conflict.CompanyId && !c.IsResolved);
            }
            return Task.CompletedTask;
        }
    }

    public Task ResolveConflictAsync(Guid conflictId, SyncResolution resolution, string? resolutionNotes = null)
    {
        lock (_lock)
        {
            // The conflict object held in the list is changed in place. An unknown id does
            // nothing.
            var conflict = _conflicts.FirstOrDefault(c => c.Id == conflictId);
            if (conflict != null)
            {
                conflict.IsResolved = true;
                conflict.Resolution = resolution;
                conflict.ResolutionNotes = resolutionNotes;

                if (_states.TryGetValue(conflict.CompanyId, out var st))
                {
                    st.UnresolvedConflictCount = _conflicts.Count(c => c.CompanyId == conflict.CompanyId && !c.IsResolved);
                }
            }
            return Task.CompletedTask;
        }
    }

    public Task AddLogEntryAsync(SyncLogEntry entry)
    {
        lock (_lock)
        {
            _logs.Add(entry);
            return Task.CompletedTask;
        }
    }

    public Task<IReadOnlyList<SyncLogEntry>> GetRecentLogsAsync(Guid companyId, int limit = 50)
    {
        lock (_lock)
        {
            // Newest entries come first, at most limit of them.
            return Task.FromResult<IReadOnlyList<SyncLogEntry>>(_logs.Where(l => l.CompanyId == companyId || companyId == Guid.Empty).OrderByDescending(l => l.TimestampUtc).Take(limit).ToList());
        }
    }

    /// <summary>
    /// Called under the lock by the mark methods; recomputes both counters for every company that
    /// has a state entry.
    /// </summary>
    private void RefreshPendingCounts()
    {
        foreach (var state in _states.Values)
        {
            state.PendingPushCount = _changes.Count(c => c.CompanyId == state.CompanyId && c.Status == SyncStatus.Pending);
            state.UnresolvedConflictCount = _conflicts.Count(c => c.CompanyId == state.CompanyId && !c.IsResolved);
        }
    }
}
