/*
 * Groups of string constants for multi-branch states: sync envelopes, restore-compare outcomes,
 * data-safe uploads and recovery runs. Each constant's text equals its name, and because they are
 * plain strings rather than enums, a misspelled or differently cased string still compiles but
 * matches none of them. Failed appears in three groups with the same text, so the string alone
 * does not tell which group it came from.
 */
namespace BranoRel.Domain.Entities.MultiBranch;

// Sync-transport envelope statuses.
public static class SyncEnvelopeStatus
{
    // Envelope received and committed, not yet applied.
    public const string Committed = "Committed";
    // Committed AND applied.
    public const string Applied = "Applied";
    public const string Failed = "Failed";
    public const string Superseded = "Superseded";
}

// Restore-compare outcome.
public static class BranchRestoreOutcome
{
    public const string Matched = "Matched";
    public const string Corrected = "Corrected";
    public const string Mismatch = "Mismatch";
    public const string Overridden = "Overridden";
}

// Branch data-safe upload statuses.
public static class BranchDataSafeStatus
{
    public const string Uploading = "Uploading";
    public const string Ready = "Ready";
    public const string Failed = "Failed";
    public const string Removed = "Removed";
}

// Branch recovery statuses.
public static class BranchRecoveryStatus
{
    public const string Authorized = "Authorized";
    public const string InProgress = "InProgress";
    public const string Completed = "Completed";
    public const string Failed = "Failed";
    public const string Cancelled = "Cancelled";
}
