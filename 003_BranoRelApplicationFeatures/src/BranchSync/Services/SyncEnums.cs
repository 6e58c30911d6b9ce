namespace BranoRel.Application.Features.BranchSync.Services;

/// <summary>Operation values carried on SyncLogEntry.</summary>
public static class SyncOperations
{
    /// <summary>
    /// These values are stored as plain strings on log entries, so renaming one breaks matching on
    /// entries already written.
    /// </summary>
    public const string Upsert = "Upsert";
    public const string Delete = "Delete";
}

/// <summary>EntityType values carried on SyncLogEntry.</summary>
public static class SyncEntityTypes
{
    /// <summary>
    /// Voucher is the only entity type named in this vocabulary.
    /// </summary>
    public const string Voucher = "Voucher";
}
