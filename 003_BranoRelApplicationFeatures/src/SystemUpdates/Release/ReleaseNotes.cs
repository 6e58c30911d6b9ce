namespace BranoRel.Application.Features.SystemUpdates.Release;

/// <summary>
/// The release log bundled with the build, newest first. It holds the running build's own entry:
/// the build's version and date.
/// </summary>
public static class ReleaseNotes
{
    /// <summary>Every bundled note, newest first.</summary>
    public static IReadOnlyList<ReleaseNote> All { get; } = [RunningBuild()];

    /// <summary>The note of the running build.</summary>
    public static ReleaseNote Current => All[0];

    /// <summary>
    /// Notes newer than <paramref name="previousVersion"/> (all when null) up to and including
    /// <paramref name="currentVersion"/>, newest first.
    /// </summary>
    public static List<ReleaseNote> Between(string? previousVersion, string currentVersion)
        => All.Where(n => CompareVersions(n.Version, currentVersion) <= 0
                          && (previousVersion is null || CompareVersions(n.Version, previousVersion) > 0))
              .ToList();

    /// <summary>
    /// Positive when <paramref name="a"/> is newer than <paramref name="b"/>, negative when older,
    /// 0 when equal. A leading "v" is ignored; text that is no version compares as text.
    /// </summary>
    public static int CompareVersions(string? a, string? b)
    {
        var x = Clean(a);
        var y = Clean(b);
        return Version.TryParse(x, out var vx) && Version.TryParse(y, out var vy)
            ? vx.CompareTo(vy)
            : string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
    }

    private static string Clean(string? version)
    {
        var v = version?.Trim() ?? string.Empty;
        if (v.Length == 0) return "0.0.0";
        return v.StartsWith('v') || v.StartsWith('V') ? v[1..] : v;
    }

    private static ReleaseNote RunningBuild()
    {
        var assembly = typeof(ReleaseNotes).Assembly;
        var v = assembly.GetName().Version;
        var version = v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        var built = string.IsNullOrEmpty(assembly.Location)
            ? DateTime.UtcNow
            : File.GetLastWriteTimeUtc(assembly.Location);
        return new ReleaseNote(version, DateOnly.FromDateTime(built), $"Version {version}", []);
    }
}
