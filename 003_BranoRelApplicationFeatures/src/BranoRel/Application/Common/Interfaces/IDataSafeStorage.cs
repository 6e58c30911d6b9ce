namespace BranoRel.Application.Common.Interfaces;

/// <summary>
/// Backup-shipping destination on a network share — a UNC path or mapped drive
/// (`\\server\Backups` or `Z:\Backups`), deliberately a plain path: no library or driver beyond
/// what the OS share mount already provides.
///
/// Parts are written at their exact offset. Each part is re-hashed from the share
/// (`PartSha256Async`) before commit; the manifest commits last, and only its presence makes a
/// backup visible on the share. One file per backup (`<guid>.dsb`).
/// </summary>
public interface IDataSafeStorage
{
    /// <summary>
    /// The share path this storage writes to, as configured.
    /// </summary>
    string Location { get; }

    /// <summary>
    /// Writes data at the given byte offset of the backup's single file, so parts may be written
    /// out of order or rewritten.
    /// </summary>
    Task WritePartAsync(Guid backupId, long offset, ReadOnlyMemory<byte> data, CancellationToken ct);
    /// <summary>
    /// Current length of the backup's file on the share, comparable against the expected total
    /// before hashing.
    /// </summary>
    long PartLength(Guid backupId);

    /// <summary>SHA-256 of the file's bytes as read back off the share (lower-hex).</summary>
    Task<string> PartSha256Async(Guid backupId, CancellationToken ct);

    /// <summary>The commit point — called once every part has been confirmed on the share.</summary>
    void Commit(Guid backupId);
    /// <summary>
    /// Existence check for a backup on the share.
    /// </summary>
    bool Exists(Guid backupId);
    /// <summary>
    /// Reads up to count bytes from offset; count is an int, so a single read is capped below 2 GB.
    /// </summary>
    Task<byte[]> ReadAsync(Guid backupId, long offset, int count, CancellationToken ct);
    void Delete(Guid backupId);

    /// <summary>Best-effort free-space probe on the share; null when unknown.</summary>
    long? FreeBytes();
}
