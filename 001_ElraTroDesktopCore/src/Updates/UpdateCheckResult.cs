/*
 * Carries one update check's outcome: versions, release notes and date, installer location with
 * local-file flag, and optional SHA-256.
 */
namespace ElraTro.Desktop.Core.Updates;

public record UpdateCheckResult(
    bool IsUpdateAvailable,
    string CurrentVersion,
    string LatestVersion,
    string ReleaseNotes,
    DateTime? ReleaseDate,
    string InstallerPathOrUrl = null!,
    bool IsLocalFile = false,
    string? Sha256 = null);
