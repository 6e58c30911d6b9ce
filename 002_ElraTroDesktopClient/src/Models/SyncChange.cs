using ElraTro.Desktop.Client.Models;
using System;

namespace ElraTro.Desktop.Client.Models
{
    /// <summary>
    /// A local change queued for pushing, with its status and attempt count.
    /// </summary>
    public record SyncChange(
        long Id, Guid CompanyId, string EntityName, Guid EntityId, 
        SyncOperation Operation, string RowVersionHash, long? BaseServerSequence, 
        DateTimeOffset ChangedAtUtc, Guid DeviceId, SyncStatus Status, int Attempts, 
        string? LastError, string PayloadJson);

    /// <summary>
    /// Sync progress and pause state for a single company.
    /// </summary>
    public class SyncState
    {
        public Guid CompanyId { get; set; }
        /// <summary>
        /// Highest server sequence already applied for this company; pulls should continue above
        /// it.
        /// </summary>
        public long LastPulledServerSequence { get; set; }
        
        public long LastPushedChangeId { get; set; }
        public DateTimeOffset? LastSuccessUtc { get; set; }

        /// <summary>
        /// If populated and in the future, sync is considered paused.
        /// </summary>
        public DateTimeOffset? PausedUntilUtc { get; set; }

        public bool IsSyncing { get; set; }
        public int PendingPushCount { get; set; }
        public int UnresolvedConflictCount { get; set; }
        
        /// <summary>
        /// Paused only while the pause time is still ahead; a past or null PausedUntilUtc means not
        /// paused, so an expired pause needs no clearing.
        /// </summary>
        public bool IsPaused => PausedUntilUtc.HasValue && DateTimeOffset.UtcNow < PausedUntilUtc.Value;
    }

    /// <summary>
    /// Stored locally when local and remote versions of an entity conflict.
    /// </summary>
    public class SyncConflict
    {
        /// <summary>
        /// A new conflict gets its own id on creation.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid CompanyId { get; set; }
        public string EntityName { get; set; } = string.Empty;
        public Guid EntityId { get; set; }

        public string LocalPayloadJson { get; set; } = string.Empty;
        public string RemotePayloadJson { get; set; } = string.Empty;
        /// <summary>
        /// Null when no common base version is kept, so only the local and remote payloads can be
        /// compared.
        /// </summary>
        public string? BaseSnapshotJson { get; set; }

        public SyncConflictType ConflictType { get; set; }
        public DateTimeOffset DetectedAtUtc { get; set; } = DateTimeOffset.UtcNow;
        
        /// <summary>
        /// Resolution and ResolutionNotes are meant to be read once this is true.
        /// </summary>
        public bool IsResolved { get; set; }
        public SyncResolution? Resolution { get; set; }
        public string? ResolutionNotes { get; set; }
    }
}
