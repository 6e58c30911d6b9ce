/*
 * Tracks connected LAN clients in a dictionary guarded by one lock. Registration adds a client or
 * replaces one with the same id, and heartbeats refresh its last-seen time. Liveness is decided by
 * each client's IsActive against a timeout that defaults to one minute. Connect and disconnect
 * events are raised only after the lock is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElraTro.Desktop.Core.Lan;

/// <summary>
/// Keeps track of the LAN clients connected to this server.
/// Handles registration, heartbeats, and cleanup of stale clients.
/// </summary>
public class LanClientRegistry : ILanClientRegistry
{
    /// <summary>
    /// Ids compare ordinally ignoring case, so "ABC" and "abc" name the same client.
    /// </summary>
    private readonly Dictionary<string, LanConnectedClient> _clients = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();

    /// <summary>Raised when a new client connects.</summary>
    public event Action<LanConnectedClient>? ClientConnected;

    /// <summary>Raised when a client disconnects.</summary>
    public event Action<string>? ClientDisconnected;

    public void RegisterClient(LanConnectedClient client)
    {
        lock (_lock)
        {
            // The indexer replaces an entry with the same id instead of throwing, and
            // ClientConnected still fires for the replacement.
            _clients[client.Id] = client;
        }
        // Raised outside the lock, so handlers can call back into the registry.
        ClientConnected?.Invoke(client);
    }

    public void RecordHeartbeat(string clientId)
    {
        lock (_lock)
        {
            // A heartbeat for an unknown id is ignored and does not register the client.
            if (_clients.TryGetValue(clientId, out var client))
            {
                client.LastHeartbeatUtc = DateTimeOffset.UtcNow;
            }
        }
    }

    public void RemoveClient(string clientId)
    {
        bool removed = false;
        lock (_lock)
        {
            removed = _clients.Remove(clientId);
        }

        // Fires only when an entry was actually removed, so removing an unknown id, or removing
        // one twice, raises nothing.
        if (removed)
        {
            ClientDisconnected?.Invoke(clientId);
        }
    }

    public IReadOnlyList<LanConnectedClient> GetActiveClients(TimeSpan? timeout = null)
    {
        var effectiveTimeout = timeout ?? TimeSpan.FromMinutes(1);
        lock (_lock)
        {
            // The list is built inside the lock, so callers get a snapshot that later changes do
            // not alter.
            return _clients.Values.Where(c => c.IsActive(effectiveTimeout)).ToList();
        }
    }

    public void PruneStaleClients(TimeSpan? timeout = null)
    {
        var effectiveTimeout = timeout ?? TimeSpan.FromMinutes(1);
        var stale = new List<string>();

        lock (_lock)
        {
            foreach (var kvp in _clients)
            {
                if (!kvp.Value.IsActive(effectiveTimeout))
                {
                    stale.Add(kvp.Key);
                }
            }
            // Ids are collected first and removed in this second loop because a Dictionary cannot
            // be modified while it is being enumerated.
            foreach (var id in stale)
            {
                _clients.Remove(id);
            }
        }

        foreach (var id in stale)
        {
            ClientDisconnected?.Invoke(id);
        }
    }
}
