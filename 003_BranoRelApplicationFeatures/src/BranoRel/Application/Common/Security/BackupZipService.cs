using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using FluentValidation;
using BranoRel.Application.Features.Companies.Dtos;

namespace BranoRel.Application.Common.Security;

/// <summary>
/// Compressed encrypted backup (<c>ELRATRO_ENCRYPTED_BACKUP</c>):
/// <c>manifest.json</c> + <c>backup_data.elratro</c> (AES envelope JSON). Same password / legacy fallback as
/// <see cref="BackupEncryptionHelper"/>.
/// </summary>
public static class BackupZipService
{
    /// <summary>
    /// Returns the final path and its size on disk; the path can differ from the requested name
    /// when a file of that name already exists.
    /// </summary>
    public static async Task<(string FilePath, long Bytes)> CreateZippedBackupAsync(
        CompanyBackupDto backup,
        string password,
        string outputDirectory,
        string? customFileName = null,
        CancellationToken ct = default)
    {
        if (!Directory.Exists(outputDirectory))
            Directory.CreateDirectory(outputDirectory);

        // Falls back to the default password just as the encryption helper does.
        var pwd = string.IsNullOrWhiteSpace(password) ? BackupEncryptionHelper.DefaultPassword : password;
        var encryptedEnvelopeJson = BackupEncryptionHelper.EncryptBackup(backup, pwd);

        var manifest = new BackupManifest
        {
            CompanyId           = backup.Company.Id,
            CompanyName         = backup.Company.Name,
            ExportedAtUtc      = backup.ExportedAtUtc,
            MasterCount         = backup.Ledgers.Count + backup.StockItems.Count + backup.AccountGroups.Count,
            VoucherCount        = backup.Vouchers.Count,
            LastTransactionAtUtc = backup.LastTransactionAtUtc
        };

        var manifestJson = JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true });

        // Invalid filename characters are replaced with "_", so a company name cannot produce a
        // bad file name or a path separator.
        var safeName = string.Join("_", backup.Company.Name.Split(Path.GetInvalidFileNameChars()));
        var fileName = customFileName ?? $"{safeName}_Backup_{DateTime.UtcNow:yyyyMMdd_HHmmss}.zip";
        if (!fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            fileName += ".zip";

        var fullPath = Path.Combine(outputDirectory, fileName);
        var suffix = 2;
        // An existing backup is never overwritten: a number is appended starting at 2. Example:
        // "X.zip" becomes "X_2.zip", then "X_3.zip".
        while (File.Exists(fullPath))
        {
            fullPath = Path.Combine(outputDirectory, $"{Path.GetFileNameWithoutExtension(fileName)}_{suffix}.zip");
            suffix++;
        }

        // Write to a sibling file first, verify it opens, then move it into place.
        var partial = fullPath + ".partial";
        try
        {
            // WriteThrough asks the OS to push writes to disk before the read-back check that
            // follows.
            await using (var outStream = new FileStream(
                partial, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 65536, options: FileOptions.WriteThrough))
            using (var archive = new ZipArchive(outStream, ZipArchiveMode.Create, leaveOpen: false))
            {
                var manifestEntry = archive.CreateEntry("manifest.json", CompressionLevel.Optimal);
                // The manifest writer is disposed before the data entry is created, because a zip
                // opened in Create mode can only write one entry at a time.
                await using (var writer = new StreamWriter(manifestEntry.Open(), Encoding.UTF8))
                    await writer.WriteAsync(manifestJson.AsMemory(), ct);

                var dataEntry = archive.CreateEntry("backup_data.elratro", CompressionLevel.Optimal);
                await using var dataWriter = new StreamWriter(dataEntry.Open(), Encoding.UTF8);
                await dataWriter.WriteAsync(encryptedEnvelopeJson.AsMemory(), ct);
            }

            // Round-trip verify: the finished archive must open and its data entry must decode to
            // exactly the envelope we put in. If this fails the build fails — we never emit a
            // backup that looks present on disk but cannot be restored.
            using (var check = ZipFile.OpenRead(partial))
            {
                var entry = check.GetEntry("backup_data.elratro")
                            ?? throw new InvalidDataException("The backup just written has no data.");
                using var reader = new StreamReader(entry.Open(), Encoding.UTF8);
                var readBack = await reader.ReadToEndAsync(ct);
                if (readBack != encryptedEnvelopeJson)
                    throw new InvalidDataException("The backup written to disk did not read back correctly (disk problem). Nothing was replaced.");
            }

            // overwrite is false, so a file that appears under the same name in the meantime makes
            // this throw instead of being replaced.
            File.Move(partial, fullPath, overwrite: false);
        }
        finally
        {
            // Runs on success too; after a successful move no partial file is left, so this does
            // nothing.
            try { if (File.Exists(partial)) File.Delete(partial); } catch { /* best effort */ }
        }
        var fi = new FileInfo(fullPath);
        return (fullPath, fi.Length);
    }

    /// <summary>Lightweight read of the outer manifest only.</summary>
    public static BackupManifest? ReadManifest(string zipPath)
    {
        try
        {
            using var archive = ZipFile.OpenRead(zipPath);

            // The manifest is a few hundred bytes; an entry that claims to be larger is not
            // a genuine manifest, and inflating it could be a decompression bomb.
            const int MaxManifestBytes = 64 * 1024;   // far above any honest manifest
            var entry = archive.GetEntry("manifest.json");
            // A missing or oversized manifest gives null, the same result as a damaged zip.
            if (entry is null || entry.Length > MaxManifestBytes) return null;

            using var stream = entry.Open();
            return JsonSerializer.Deserialize<BackupManifest>(stream);
        }
        catch
        {
            // Any failure reads as "no manifest" instead of throwing.
            return null;
        }
    }
}
