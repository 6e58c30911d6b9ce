// Stand-in for the update site the desktop app checks (ElraTro.Desktop.Core's AppUpdateService,
// the feed named by the UpdateFeedSource setting or ELRATRO_DOWNLOAD_FEED) and the server's
// GetAppVersionQuery (ELRATRO_DOWNLOAD_FEED). It publishes one version, given at start, and its
// installer file:
//   GET /version.json         { version, releaseNotes, releaseDate, installerFileName, sha256, mandatory }
//                             sha256 worked out from the file as it is at that moment,
//                             releaseDate its last write time
//   GET /{installerFileName}  the file's bytes, read from disk on each download
// Start: dotnet run --project stubs/UpdateFeed -- --urls http://127.0.0.1:5093 --version 9.1.0
//        --file /path/ElraTro-Setup-9.1.0.exe [--notes "What changed"]
// and point the app at it with ELRATRO_DOWNLOAD_FEED=http://127.0.0.1:5093 (or the update screen's
// feed source; the server reads the same environment variable).
using System.Security.Cryptography;

var app = WebApplication.CreateBuilder(args).Build();
var version = app.Configuration["version"] is { Length: > 0 } v ? v
    : throw new InvalidOperationException("Start the update feed with --version <x.y.z> --file <installer>.");
var file = app.Configuration["file"] is { Length: > 0 } f && File.Exists(f) ? Path.GetFullPath(f)
    : throw new InvalidOperationException("Start the update feed with --file <installer> naming a file that exists.");
var name = Path.GetFileName(file);
var notes = app.Configuration["notes"] ?? $"Version {version}.";

app.MapGet("/version.json", async () =>
{
    await using var stream = File.OpenRead(file);
    var sha256 = Convert.ToHexString(await SHA256.HashDataAsync(stream)).ToLowerInvariant();
    return Results.Json(new
    {
        version,
        releaseNotes = notes,
        releaseDate = File.GetLastWriteTimeUtc(file),
        installerFileName = name,
        sha256,
        mandatory = false,
    });
});
app.MapGet("/{fileName}", (string fileName) => fileName == name
    ? Results.File(File.ReadAllBytes(file), "application/octet-stream", name)
    : Results.NotFound());
app.Run();
