using System.IO;
using Microsoft.Win32;

namespace ElraTro.Desktop.Core.Setup;

/// <summary>
/// Where this computer keeps its database files, found from one registry value. The path is
/// kept per computer — one points at D:\Data, another at C:\Data.
/// </summary>
public static class DataFolderSettings
{
    public const string RegistryKey = @"Software\MELMENIX CONNECT LLP\BranoRel";
    public const string ValueName   = "DataFolder";

    /// <summary>
    /// The folder configured on this computer, or null when none is set. An explicit
    /// override wins over the registry (current user first, then local machine); an empty
    /// registry value means "not set".
    /// </summary>
    public static string? Configured(string? overrideFolder = null)
    {
        // An override goes through the same cleaning, so a relative or blank override is ignored
        // and the registry is read instead.
        var explicitFolder = Clean(overrideFolder);
        if (explicitFolder is not null) return explicitFolder;
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            // HKCU is checked before HKLM, so a per-user value overrides a machine-wide one.
            foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                using var key = hive.OpenSubKey(RegistryKey);
                var folder = Clean(key?.GetValue(ValueName) as string);
                if (folder is not null) return folder;
            }
        }
        catch { /* no registry access — treated as not configured */ }
        return null;
    }

    /// <summary>
    /// Stores the folder for this computer under HKCU. An empty value clears it.
    /// </summary>
    public static bool Save(string? folder)
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            // Only HKCU is written, so a value set in HKLM cannot be cleared from here and will
            // show through again once HKCU is cleared.
            using var key = Registry.CurrentUser.CreateSubKey(RegistryKey, writable: true);
            var cleaned = Clean(folder);
            if (cleaned is not null) key.SetValue(ValueName, cleaned);
            else key.DeleteValue(ValueName, throwOnMissingValue: false);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Absolute and without a trailing separator, or null ("delete the value").</summary>
    public static string? Clean(string? folder)
    {
        // The surrounding quotes that come with a pasted path are removed.
        var trimmed = (folder ?? string.Empty).Trim().Trim('"');
        if (trimmed.Length == 0) return null;
        try
        {
            // Must be rooted (e.g. D:\Data, \\server\share\Data): a bare "data" would depend
            // on the working folder.
            if (!Path.IsPathFullyQualified(trimmed)) return null;
            trimmed = Path.GetFullPath(trimmed);
            var root = Path.GetPathRoot(trimmed);
            // A bare root such as D:\ keeps its separator. Trimming it to "D:" would make it
            // drive-relative.
            return root is not null && trimmed.Length > root.Length
                ? trimmed.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                : trimmed;
        }
        catch { return null; }
    }

    /// <summary>Windows' own drive.</summary>
    public static string? SystemDrive()
    {
        try
        {
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // This falls back to the SystemDrive variable, for example "C:" plus "\" gives C:\.
            if (string.IsNullOrEmpty(windows)) windows = Environment.GetEnvironmentVariable("SystemDrive") + "\\";
            return Path.GetPathRoot(windows);
        }
        catch { return null; }
    }

    /// <summary>
    /// The comparison is made on the roots without their separators, in any letter case, so "c:"
    /// matches "C:\". It returns false when either root is unknown.
    /// </summary>
    public static bool IsOnSystemDrive(string folder, string? systemDrive = null)
    {
        var drive = systemDrive ?? SystemDrive();
        var root = Path.GetPathRoot(folder);
        return !string.IsNullOrEmpty(drive) && !string.IsNullOrEmpty(root)
            && string.Equals(root.TrimEnd('\\', '/'), drive!.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Creates the database with its files inside the chosen folder instead of SQL Server's
    /// own data path, named after the database.
    /// </summary>
    public static string CreateDatabaseSql(string name, string folder)
    {
        static string Q(string s) => "[" + s.Replace("]", "]]") + "]";
        static string S(string s) => s.Replace("'", "''");
        // The file stem swaps invalid file-name characters and quotes for '_'. The database name
        // itself is still quoted with Q and S in the SQL.
        var stem    = string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == '\'' ? '_' : c));
        var data    = Path.Combine(folder, stem + ".mdf");
        var logFile = Path.Combine(folder, stem + "_log.ldf");
        // The statement does nothing when the database already exists, so running it again is
        // harmless and the existing files are not moved.
        return $"IF DB_ID(N'{S(name)}') IS NULL CREATE DATABASE {Q(name)} ON PRIMARY (NAME = N'{S(name)}', FILENAME = N'{S(data)}') " +
               $"LOG ON (NAME = N'{S(name)}_log', FILENAME = N'{S(logFile)}');";
    }
}
