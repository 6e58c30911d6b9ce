namespace ElraTro.Desktop.Core.Backup;

/// <summary>The Google Drive (desktop app) folder the daily backups are copied into.</summary>
public static class GoogleDriveFolder
{
    /// <summary>The folder under the chosen Drive folder that holds the backups.</summary>
    public const string BackupFolderName = "ElraTro Backups";

    /// <summary>
    /// The backup folder for a chosen Drive folder: "ElraTro Backups" under it, unless the chosen
    /// folder already is that one.
    /// </summary>
    public static string BackupRoot(string driveFolder)
    {
        var root = WeeklyBackupStore.NormaliseRoot(driveFolder);
        return string.Equals(Path.GetFileName(root), BackupFolderName, StringComparison.OrdinalIgnoreCase)
            ? root
            : Path.Combine(root, BackupFolderName);
    }

    /// <summary>Whether the folder is (inside) a Google Drive "My Drive" folder.</summary>
    public static bool LooksLikeDrive(string folder)
    {
        var full = WeeklyBackupStore.NormaliseRoot(folder);
        return full.Contains("My Drive", StringComparison.OrdinalIgnoreCase)
               || full.Contains("Google Drive", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The "My Drive" folders of the Google Drive app found on this PC: on a mounted drive's root
    /// (the app's virtual drive) or in the user's profile.
    /// </summary>
    public static IReadOnlyList<string> DetectOnThisPc()
    {
        var candidates = new List<string>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                if (drive.IsReady) candidates.Add(Path.Combine(drive.RootDirectory.FullName, "My Drive"));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrEmpty(profile))
        {
            candidates.Add(Path.Combine(profile, "Google Drive", "My Drive"));
            candidates.Add(Path.Combine(profile, "My Drive"));
        }
        return candidates.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }
}
