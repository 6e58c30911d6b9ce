using System.Buffers;
using System.Security.Cryptography;
using Microsoft.Extensions.Configuration;
using BranoRel.Application.Common.Interfaces;

namespace BranoRel.Infrastructure.Services;

/// <summary>
/// Keeps uploaded backups on the server's own disk, under <c>.../BranoRel HQ/DataSafe</c>
/// unless another folder is configured.
/// Each upload is appended as it arrives, so a backup is never buffered whole in memory - which
/// would be unworkable with databases of the sizes DataSafe is meant to hold.
///
/// A backup is written to a <c>.part</c> file and renamed to its final name only once the whole
/// thing has arrived, so a cut-off upload can never be restored as if it were complete.
/// </summary>
public sealed class FileDataSafeStorage : IDataSafeStorage
{
    private readonly string _folder;

    public FileDataSafeStorage(IConfiguration configuration)
    {
        string? configured = configuration["DataSafe:Folder"];
        // A relative configured path is resolved once, here, against the process's current
        // directory.
        _folder = !string.IsNullOrWhiteSpace(configured)
            ? Path.GetFullPath(configured)
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "BranoRel HQ", "DataSafe");
    }

    public string Location => _folder;

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so each backup id maps to exactly one
    /// file name.
    /// </summary>
    private string PartPath(Guid id) => Path.Combine(_folder, id.ToString("N") + ".part");
    private string FilePath(Guid id) => Path.Combine(_folder, id.ToString("N") + ".dsafe");

    public async Task WritePartAsync(Guid backupId, long offset, ReadOnlyMemory<byte> data, CancellationToken ct)
    {
        // The folder is created on every write because the first part may arrive before it exists.
        Directory.CreateDirectory(_folder);
        // FileShare.None: only one writer per backup at a time.
        await using var fs = new FileStream(PartPath(backupId),
            FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, bufferSize: 1024 * 80, useAsync: true);
        // An offset past the current end would leave a gap, so it is refused. An offset equal to
        // the length appends. Example: with 1000 bytes stored, offset 1200 throws, and offset 800
        // with 400 bytes ends at 1200.
        if (offset > fs.Length)
        {
            throw new InvalidOperationException("A part of the backup is missing before this one.");
        }
        // Resuming rewrites the tail from the confirmed offset, so bytes the server had but the
        // browser never heard about are simply overwritten rather than duplicated.
        fs.Position = offset;
        await fs.WriteAsync(data, ct);
        // Flushed before returning so that PartLength already counts these bytes when the write is
        // confirmed.
        await fs.FlushAsync(ct);
    }

    public long PartLength(Guid backupId)
    {
        FileInfo info = new(PartPath(backupId));
        // A missing part counts as 0 bytes, so a new upload starts at offset 0.
        return info.Exists ? info.Length : 0;
    }

    /// <summary>
    /// Opened with FileMode.Open, so this throws when no part file exists. The result is 64
    /// lower-case hex characters.
    /// </summary>
    public async Task<string> PartSha256Async(Guid backupId, CancellationToken ct)
    {
        // Hashed in one pass over the part file, so the bytes can be checked against the
        // uploader's hash before the backup is committed.
        await using var fs = new FileStream(PartPath(backupId),
            FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 1024 * 80, useAsync: true);
        byte[] hash = await SHA256.HashDataAsync(fs, ct);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public void Commit(Guid backupId)
    {
        // Overwrite replaces an already committed backup that has the same id.
        File.Move(PartPath(backupId), FilePath(backupId), overwrite: true);
    }

    public bool Exists(Guid backupId) => File.Exists(FilePath(backupId));

    public async Task<byte[]> ReadAsync(Guid backupId, long offset, int count, CancellationToken ct)
    {
        await using var fs = new FileStream(FilePath(backupId),
            FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 1024 * 80, useAsync: true);
        if (offset < 0 || offset > fs.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }
        fs.Position = offset;
        // The count is capped at what remains: with a length of 1000, offset 900 and count 500
        // return 100 bytes. An offset equal to the length returns an empty array.
        byte[] buffer = new byte[(int)Math.Min(count, fs.Length - offset)];
        int read = 0;
        while (read < buffer.Length)
        {
            int n = await fs.ReadAsync(buffer.AsMemory(read), ct);
            // A short read ends the loop, and only the bytes actually read are returned.
            if (n == 0) break;
            read += n;
        }
        return read == buffer.Length ? buffer : buffer[..read];
    }

    public void Delete(Guid backupId)
    {
        foreach (string path in new[] { PartPath(backupId), FilePath(backupId) })
        {
            try { if (File.Exists(path)) File.Delete(path); }
            // A file that cannot be removed must not block deleting the rest.
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Null means the free space could not be determined, not that the disk is full.
    /// </summary>
    public long? FreeBytes()
    {
        try
        {
            string? root = Path.GetPathRoot(_folder);
            return !string.IsNullOrEmpty(root) ? new DriveInfo(root).AvailableFreeSpace : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
