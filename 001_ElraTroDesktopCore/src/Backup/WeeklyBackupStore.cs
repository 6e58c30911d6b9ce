using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace ElraTro.Desktop.Core.Backup;

/// <summary>
/// The week of daily backups on disk: one slot per weekday,
/// &lt;root&gt;\&lt;database&gt;\&lt;day&gt;\&lt;database&gt;_&lt;day&gt;.zip (the layout the daily backup writes), each
/// zip holding the .bak and a backup-info.json manifest.
/// </summary>
public static class WeeklyBackupStore
{
    private const string Manifest = "backup-info.json";

    /// <summary>The folder as a full path without a trailing separator.</summary>
    public static string NormaliseRoot(string folder)
    {
        var full = Path.GetFullPath(folder.Trim());
        var root = Path.GetPathRoot(full);
        return full.Length > (root?.Length ?? 0) ? full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : full;
    }

    /// <summary>Whether the folder can be written to now: its drive is there (a pendrive plugged in, Drive signed in).</summary>
    public static bool IsAvailable(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return false;
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(folder));
            return !string.IsNullOrEmpty(root) && Directory.Exists(root);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public static string SlotFolder(string root, string database, DayOfWeek day) =>
        Path.Combine(root, Safe(database), day.ToString());

    public static string ZipName(string database, DayOfWeek day) => $"{Safe(database)}_{day}.zip";

    /// <summary>The seven slots, Monday first, with what each holds.</summary>
    public static IReadOnlyList<WeeklyBackupSlot> ListSlots(string root, string database) =>
        new[] { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday }
            .Select(day => Slot(root, database, day))
            .ToList();

    /// <summary>The slot with the newest backup, or null when there is none.</summary>
    public static WeeklyBackupSlot? Latest(string root, string database) =>
        ListSlots(root, database).Where(s => s.Exists).OrderByDescending(s => s.TakenAt).FirstOrDefault();

    /// <summary>"840 KB", "12.4 MB", "1.2 GB".</summary>
    public static string Size(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024d:0} KB",
        < 1024L * 1024 * 1024 => $"{bytes / (1024d * 1024):0.0} MB",
        _ => $"{bytes / (1024d * 1024 * 1024):0.0} GB",
    };

    /// <summary>
    /// Copies the backup into the folder (replacing that day's copy) and checks that the copy
    /// reads back the same; returns the copy's path.
    /// </summary>
    public static async Task<string> CopyVerifiedAsync(string file, string destinationFolder, CancellationToken ct)
    {
        Directory.CreateDirectory(destinationFolder);
        var target = Path.Combine(destinationFolder, Path.GetFileName(file));
        var temp = target + ".tmp";
        await using (var from = File.OpenRead(file))
        await using (var to = File.Create(temp))
            await from.CopyToAsync(to, ct);
        var copied = await HashAsync(temp, ct);
        var original = await HashAsync(file, ct);
        if (!copied.AsSpan().SequenceEqual(original))
        {
            File.Delete(temp);
            throw new IOException($"The copy at {target} does not match the backup.");
        }
        File.Move(temp, target, overwrite: true);
        return target;
    }

    /// <summary>
    /// Checks a backup (its .bak against the manifest's SHA-256) and each copy (present and the
    /// same bytes as the backup).
    /// </summary>
    public static async Task<(bool Ok, IReadOnlyList<string> Problems)> VerifyAsync(
        string file, IReadOnlyList<(string Where, string File)> copies, CancellationToken ct)
    {
        var problems = new List<string>();
        try
        {
            var info = ReadInfo(file);
            if (info is null) problems.Add("The backup has no backup-info.json.");
            else
            {
                using var zip = ZipFile.OpenRead(file);
                var bak = zip.GetEntry(info.Value.BackupFile);
                if (bak is null) problems.Add($"The backup does not hold {info.Value.BackupFile}.");
                else
                {
                    await using var s = bak.Open();
                    var sha = Convert.ToHexString(await SHA256.HashDataAsync(s, ct));
                    if (!string.Equals(sha, info.Value.BackupSha256, StringComparison.OrdinalIgnoreCase))
                        problems.Add("The backup is damaged: its contents do not match the SHA-256 recorded when it was taken.");
                }
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            problems.Add("The backup cannot be read: " + ex.Message);
        }

        var own = File.Exists(file) ? await HashAsync(file, ct) : null;
        foreach (var (where, copy) in copies)
        {
            if (!File.Exists(copy)) { problems.Add($"{where}: no copy at {copy}."); continue; }
            var theirs = await HashAsync(copy, ct);
            if (own is null || !theirs.AsSpan().SequenceEqual(own))
                problems.Add($"{where}: the copy at {copy} differs from the backup.");
        }
        return (problems.Count == 0, problems);
    }

    private static WeeklyBackupSlot Slot(string root, string database, DayOfWeek day)
    {
        var folder = SlotFolder(root, database, day);
        var zip = new FileInfo(Path.Combine(folder, ZipName(database, day)));
        if (!zip.Exists) return new WeeklyBackupSlot(day, folder, null, null, 0, string.Empty);
        (DateTime TakenAt, string Health)? info = null;
        try
        {
            if (ReadInfo(zip.FullName) is { } i) info = (i.TakenAt, i.Health);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) { }
        return new WeeklyBackupSlot(day, folder, zip.FullName, info?.TakenAt ?? zip.LastWriteTime, zip.Length,
            info?.Health ?? "unreadable");
    }

    private static (string BackupFile, string BackupSha256, DateTime TakenAt, string Health)? ReadInfo(string zipFile)
    {
        using var zip = ZipFile.OpenRead(zipFile);
        var entry = zip.GetEntry(Manifest);
        if (entry is null) return null;
        using var s = entry.Open();
        using var doc = JsonDocument.Parse(s);
        var r = doc.RootElement;
        string Str(string name) => r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        var taken = r.TryGetProperty("TakenAt", out var t) && t.TryGetDateTime(out var d) ? d : File.GetLastWriteTime(zipFile);
        return (Str("BackupFile"), Str("BackupSha256"), taken, Str("Health"));
    }

    private static async Task<byte[]> HashAsync(string file, CancellationToken ct)
    {
        await using var s = File.OpenRead(file);
        return await SHA256.HashDataAsync(s, ct);
    }

    /// <summary>The database name as it appears in folder and file names (as the daily backup writes it).</summary>
    private static string Safe(string name) =>
        string.Concat(name.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_'));
}
