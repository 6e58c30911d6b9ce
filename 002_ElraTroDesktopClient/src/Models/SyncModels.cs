/*
 * Defines the enums for queued sync changes: operation, delivery status, conflict kind and chosen
 * resolution, each with explicit integer values starting at zero.
 */
namespace ElraTro.Desktop.Client.Models;

public enum SyncOperation
{
    Upsert = 0,
    Delete = 1
}

public enum SyncStatus
{
    Pending   = 0,
    Sent      = 1,
    Acked     = 2,
    Conflict  = 3,
    Rejected  = 4
}

public enum SyncConflictType
{
    ConcurrentEdit  = 0,
    EditVsDelete    = 1,
    DuplicateNumber = 2,
    VersionMismatch = 3
}

public enum SyncResolution
{
    KeepLocal  = 0,
    KeepRemote = 1,
    Merge      = 2,
    Defer      = 3
}
