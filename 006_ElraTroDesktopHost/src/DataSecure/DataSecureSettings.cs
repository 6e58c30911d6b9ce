using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElraTro.Desktop.Host.DataSecure;

/// <summary>
/// Data Secure's state: which companies were backed up, and the key - wrapped with Windows
/// protection, so only this computer can unwrap it. Nothing here is the key itself.
/// </summary>
public sealed class DataSecureSettings
{
    /// <summary>
    /// The trailing 0 is the "off" choice; any value above zero is clamped to 5..240 by Interval.
    /// </summary>
    public static readonly int[] IntervalChoices = { 5, 10, 15, 30, 60, 0 };  // 0 = off

    public bool Enabled { get; set; }
    public int IntervalMinutes { get; set; } = 10;
    public string BackupTime { get; set; } = "21:00";
    public DateTime? LastCheckUtc { get; set; }
    public DateTime? LastUploadUtc { get; set; }
    public string? ProtectedKey { get; set; }
    public string? KeyCheck { get; set; }
    /// <summary>
    /// Per-company change hashes, keyed by company; an empty map means no company has a recorded
    /// hash yet.
    /// </summary>
    public Dictionary<string, string> CompanyHashes { get; set; } = new();
    public DateTime? LastSuccessUtc { get; set; }
    public DateTime? LastAttemptUtc { get; set; }
    public string? LastError { get; set; }
    public long LastSizeBytes { get; set; }
    public int LastCompanies { get; set; }

    public static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "BranoRel", "datasecure.json");

    /// <summary>
    /// A missing, unreadable or malformed file gives default settings rather than an exception, so
    /// a damaged file silently resets the state.
    /// </summary>
    public static DataSecureSettings Load()
    {
        lock (Gate)
        {
            try
            {
                // A file holding the JSON literal null also falls back to defaults through the
                // null-coalescing.
                return File.Exists(FilePath)
                    ? JsonSerializer.Deserialize<DataSecureSettings>(File.ReadAllText(FilePath)) ?? new()
                    : new DataSecureSettings();
            }
            catch { return new DataSecureSettings(); }
        }
    }

    /// <summary>
    /// Writes the whole document to a sibling .tmp file and then moves it over the real one, so a
    /// crash mid-write leaves the old file intact.
    /// </summary>
    public void Save()
    {
        lock (Gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var temp = FilePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(this, Json));
            // Overwrite is true because the target normally exists after the first save.
            File.Move(temp, FilePath, true);
        }
    }

    public bool HasKey => !string.IsNullOrEmpty(ProtectedKey);

    // ---- timing; all UTC, the time-of-day taken at UTC+05:30 ----------

    public TimeSpan? Interval => IntervalMinutes > 0 ? TimeSpan.FromMinutes(Math.Clamp(IntervalMinutes, 5, 240)) : null;

    /// <summary>
    /// Only the DPAPI-sealed form is kept; the caller still owns the plain masterKey array.
    /// </summary>
    public void SetKey(byte[] masterKey, string keyCheck)
    {
        ProtectedKey = Convert.ToBase64String(Dpapi.Protect(masterKey));
        KeyCheck = keyCheck;
    }

    public byte[]? ReadKey()
    {
        if (string.IsNullOrEmpty(ProtectedKey)) return null;
        // Null covers both a bad Base64 string and a blob this computer cannot unseal.
        try { return Dpapi.Unprotect(Convert.FromBase64String(ProtectedKey)); }
        catch { return null; }    // a corrupted or credential-rolled blob
    }

    // ---- private ----------------------------------------------------------------

    static readonly object Gate = new();
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// The most recent due time that has already passed: today's backup slot, if it's reached;
    /// otherwise yesterday's. UTC out, time-of-day taken at a fixed UTC+05:30 offset.
    /// </summary>
    public DateTime DueSlotUtc(DateTime nowUtc)
    {
        // the time-of-day is read at a fixed UTC+05:30 offset ("21:00" means 9 pm there),
        // so the slot lives in that time; only the instant is UTC - convert just at the end
        var offset = TimeSpan.FromHours(5.5);
        // Example: 16:00 UTC becomes 21:30 local, so a "21:00" slot is today's and maps back to
        // 15:30 UTC.
        var localNow = nowUtc + offset;

        // An unparsable time, or one outside 0..24h such as "25:00", falls back to 21:00.
        var parsed = TimeSpan.TryParse(BackupTime, out var t) && t >= TimeSpan.Zero && t < TimeSpan.FromDays(1)
            ? t : new TimeSpan(21, 0, 0);

        var slot = localNow.Date + parsed;
        // A slot still ahead of now moves back one day, so the result is never later than nowUtc.
        if (slot > localNow) slot = slot.AddDays(-1);

        return DateTime.SpecifyKind(slot - offset, DateTimeKind.Utc);
    }
}
