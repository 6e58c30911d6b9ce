using System.Net.Http.Json;
using System.Text.Json.Serialization;
using BranoRel.Application.Features.SystemUpdates.Release;
using MediatR;

namespace BranoRel.Application.Features.SystemUpdates.Queries;

/// <summary>
/// What's-new note as the UI gets it. Dates travel as <c>DateOnly</c> — the UI only shows the
/// calendar day, and an ISO date round-trips unchanged through any culture.
/// </summary>
public sealed record ReleaseNoteDto(
    string Version,
    DateOnly Date,
    string   Title,
    IReadOnlyList<string> Highlights);

/// <summary>
/// The application's present and available release — read live from the publish server's
/// version file, with the bundled release log as the source of the detail.
/// </summary>
public sealed record AppVersionDto(
    string RunningVersion,
    DateOnly ReleasedOn,
    string? LatestVersion,
    bool UpdateAvailable,
    DateTimeOffset? CheckedAtUtc,
    string? CheckProblem,
    IReadOnlyList<ReleaseNoteDto> Notes,
    IReadOnlyList<ReleaseNoteDto> LatestNotes);

/// <summary>
/// Reconciles the version the server is really running with the latest the release site holds.
/// The release log ships with the deployment, so it could only ever know about itself — never
/// about a release that landed afterwards. The live check is what finally tells the truth, and
/// its "what's changed" is the release's own note. The check is cached so the app-update
/// screen's open/focus rhythm does not hit the release site on every visit; the bundled notes
/// are bounded by the optional <c>SinceVersion</c>.
/// </summary>
public sealed record GetAppVersionQuery(string? SinceVersion = null) : IRequest<AppVersionDto>;

public sealed class GetAppVersionQueryHandler : IRequestHandler<GetAppVersionQuery, AppVersionDto>
{
    // One long-lived client — the app-update screen pulls on both its open and focus rhythm.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(6) };
    /// <summary>
    /// Lets only one caller at a time fetch the feed, so a burst of screen visits makes one
    /// request.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Null until the first check; shared by every handler instance because it is static.
    /// </summary>
    private static (string? Version, string? Notes, DateTimeOffset At, string? Problem)? _cache;

    public static string FeedUrl
    {
        get
        {
            var endpoint = Environment.GetEnvironmentVariable("ELRATRO_DOWNLOAD_FEED");
            // An unset or empty variable falls back to the default site; trailing slashes are
            // dropped so the joined path has a single slash.
            var trimmed = (endpoint is { Length: > 0 } ? endpoint : "https://downloads.example/Download").TrimEnd('/');
            // A value ending in .json is used as the file itself, e.g. ".../feed.json"; otherwise
            // "/version.json" is appended.
            return trimmed.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                ? trimmed
                : trimmed + "/version.json";
        }
    }

    public async Task<AppVersionDto> Handle(GetAppVersionQuery request, CancellationToken ct)
    {
        var current = ReleaseNotes.Current;

        var (latest, feedNotes, at, problem) = await LatestAsync(ct);

        // Only a feed version strictly newer than the running one counts; a failed check leaves
        // latest null and available false.
        var available = latest is not null && ReleaseNotes.CompareVersions(latest, current.Version) > 0;

        var notes = ReleaseNotes.Between(request.SinceVersion, current.Version)
                                .Select(ToDto)
                                .ToList();

        var latestNotes = new List<ReleaseNoteDto>();
        // Feed notes are shown only when an update exists, under the date the feed was checked,
        // not a release date.
        if (available && !string.IsNullOrWhiteSpace(feedNotes))
        {
            latestNotes.Add(new ReleaseNoteDto(
                latest!,
                DateOnly.FromDateTime(at.UtcDateTime),
                "Published release",
                [feedNotes]));
        }

        return new AppVersionDto(
            RunningVersion: current.Version,
            ReleasedOn:     current.Date,
            LatestVersion:  latest,
            UpdateAvailable: available,
            CheckedAtUtc:   at,
            CheckProblem:   problem,
            Notes:          notes,
            LatestNotes:    latestNotes);
    }

    private static ReleaseNoteDto ToDto(ReleaseNote r) =>
        new(r.Version, r.Date, r.Title, r.Highlights);

    /// <summary>The release site's current version, cached — the running app needs no catalog itself.</summary>
    private static async Task<(string? Version, string? Notes, DateTimeOffset At, string? Problem)> LatestAsync(CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        // A good answer is kept for an hour, a failed one only five minutes so a recovered site is
        // noticed sooner.
        if (_cache is { } cached && now - cached.At < (cached.Problem is null ? TimeSpan.FromHours(1) : TimeSpan.FromMinutes(5)))
            return cached;

        // Cancellation while waiting throws before the try, so the gate is only released when it
        // was taken.
        await Gate.WaitAsync(ct);
        try
        {
            // Another caller may have filled the cache while we waited for the gate.
            if (_cache is { } warmed && now - warmed.At < (warmed.Problem is null ? TimeSpan.FromHours(1) : TimeSpan.FromMinutes(5)))
                return warmed;

            try
            {
                var feed = await Http.GetFromJsonAsync<Feed>(FeedUrl, ct);
                // A blank version is stored as null with a problem, so the short five-minute
                // lifetime applies to it too.
                _cache = (string.IsNullOrWhiteSpace(feed?.Version) ? null : feed!.Version.Trim(),
                          feed?.ReleaseNotes,
                          now,
                          string.IsNullOrWhiteSpace(feed?.Version) ? "The release feed gave no version." : null);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or NotSupportedException)
            {
                // Could not reach the release site — say so, but still answer; the bundled
                // note is true about *this* build, so the page has something to show.
                _cache = (null, null, now, "Could not check for a newer release (the release site could not be reached).");
            }

            return _cache.Value;
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>What the release feed carries — the version, and its note.</summary>
    private sealed record Feed(
        [property: JsonPropertyName("version")]      string Version,
        [property: JsonPropertyName("releaseNotes")] string ReleaseNotes);
}
