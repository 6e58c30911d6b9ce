using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.RegularExpressions;
using ElraTro.Desktop.Core.Settings;

namespace ElraTro.Desktop.Core.Updates
{
    /// <summary>
    /// The subset of the feed's version.json that decides which files to fetch. Unknown
    /// fields in the feed are ignored.
    /// </summary>
    public record UpdateManifest(
        string Version,
        string ReleaseNotes,
        DateTime ReleaseDate,
        string InstallerFileName,
        string? DownloadUrl = null,
        bool Mandatory = false,
        string? Sha256 = null);

    public class AppUpdateService : IAppUpdateService
    {
        private readonly ISettingsStore _settings;
        private readonly HttpClient _httpClient;
        private readonly string _stagingDir;
        private readonly TimeSpan _stallTimeout;

        public string CurrentVersion { get; }

        /// <summary>Where downloaded installers are staged - local app data, writable by the signed-in user without elevation.</summary>
        public static string DefaultStagingDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BranoRel", "staging");

        public AppUpdateService(
            ISettingsStore settings,
            HttpClient? httpClient = null,
            string? currentVersion = null,
            string? stagingDir = null,
            TimeSpan? stallTimeout = null)
        {
            _settings = settings;
            // An injected client is used with its own timeout. The 20 seconds applies only to a
            // client built here.
            _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            _stagingDir = stagingDir ?? DefaultStagingDir;
            // This limit applies to one read without data, not to the whole download.
            _stallTimeout = stallTimeout ?? TimeSpan.FromSeconds(60);

            if (!string.IsNullOrWhiteSpace(currentVersion))
            {
                CurrentVersion = currentVersion!;
            }
            else
            {
                var assembly = Assembly.GetEntryAssembly();
                // A version is taken only from an ElraTro entry assembly. Test runners and other
                // hosts, or a 0.0.0 build, get the fixed fallback instead.
                var isElraTro = assembly?.GetName().Name?.StartsWith("ElraTro", StringComparison.OrdinalIgnoreCase) == true;
                var version = isElraTro ? assembly?.GetName().Version?.ToString(3) : null;
                CurrentVersion = !string.IsNullOrWhiteSpace(version) && version != "0.0.0" ? version : "2.0.9";
            }
        }

        public string GetUpdateFeedSource()
        {
            // The lookup order is a stored setting, then two local build folders when they exist,
            // then the online feed.
            var stored = _settings.Get<string>("UpdateFeedSource", null!);
            if (!string.IsNullOrWhiteSpace(stored)) return stored;

            string devPath = @"c:\ElraTro repo\publish\updates";
            if (Directory.Exists(devPath)) return devPath;

            string fallbackPath = @"c:\ElraTro repo\publish\installer";
            if (Directory.Exists(fallbackPath)) return fallbackPath;

            return DefaultOnlineFeed;
        }

        // The online feed a shipped install points at: <feed>/version.json is the manifest
        // and <feed>/<installer> the file it names. UpdateManifest.DownloadUrl may still
        // override the installer address with an absolute URL. An environment variable
        // overrides the feed itself.
        public static string DefaultOnlineFeed
        {
            get
            {
                var overridden = Environment.GetEnvironmentVariable("ELRATRO_DOWNLOAD_FEED");
                return !string.IsNullOrEmpty(overridden) ? overridden! : "https://www.melmenix.in/Download";
            }
        }

        public void SetUpdateFeedSource(string pathOrUrl)
        {
            // A blank value is ignored, so a stored feed can never be cleared through this method.
            if (!string.IsNullOrWhiteSpace(pathOrUrl))
                _settings.Set("UpdateFeedSource", pathOrUrl.Trim());
        }

        public async Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
        {
            string feed = GetUpdateFeedSource();

            // Only http and https go to the web. Anything else, including a network share path, is
            // treated as a directory.
            if (feed.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                feed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return await CheckHttpUpdatesAsync(feed, cancellationToken);
            }
            else
            {
                return await CheckLocalUpdatesAsync(feed, cancellationToken);
            }
        }

        private async Task<UpdateCheckResult> CheckHttpUpdatesAsync(string baseUrl, CancellationToken cancellationToken)
        {
            // A feed that ends in .json is the manifest itself. Otherwise version.json is looked
            // for inside the feed.
            string manifestUrl = baseUrl.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                ? baseUrl
                : baseUrl.TrimEnd('/') + "/version.json";

            try
            {
                var manifest = await _httpClient.GetFromJsonAsync<UpdateManifest>(manifestUrl, cancellationToken);
                if (manifest == null)
                    return new UpdateCheckResult(false, CurrentVersion, CurrentVersion, "Could not retrieve update manifest.", null);

                bool updateAvailable = CompareVersions(manifest.Version, CurrentVersion) > 0;

                string downloadUrl = manifest.DownloadUrl;
                if (string.IsNullOrWhiteSpace(downloadUrl))
                {
                    // The installer is resolved next to the manifest: "<feed>/version.json" with
                    // "ElraTro-Setup-2.1.0.exe" gives "<feed>/ElraTro-Setup-2.1.0.exe".
                    downloadUrl = manifestUrl.Substring(0, manifestUrl.LastIndexOf('/') + 1) + manifest.InstallerFileName;
                }

                return new UpdateCheckResult(
                    updateAvailable,
                    CurrentVersion,
                    manifest.Version,
                    manifest.ReleaseNotes ?? "Contains bug fixes and feature enhancements.",
                    manifest.ReleaseDate,
                    downloadUrl,
                    IsLocalFile: false,
                    Sha256: manifest.Sha256);
            }
            catch (Exception ex)
            {
                // Every failure, cancellation included, becomes a result that says no update is
                // available. Nothing is thrown to the caller.
                return new UpdateCheckResult(false, CurrentVersion, CurrentVersion, $"Update check failed: {ex.Message}", null);
            }
        }

        private Task<UpdateCheckResult> CheckLocalUpdatesAsync(string directoryPath, CancellationToken cancellationToken)
        {
            try
            {
                if (!Directory.Exists(directoryPath))
                {
                    // A missing feed folder is created and reported as having no updates.
                    Directory.CreateDirectory(directoryPath);
                    return Task.FromResult(new UpdateCheckResult(
                        false,
                        CurrentVersion,
                        CurrentVersion,
                        $"No updates found in '{directoryPath}'.",
                        null,
                        null,
                        IsLocalFile: true));
                }

                // 1. Check preferred custom version.json
                string prodVersionFile = Path.Combine(directoryPath, "version.json");
                if (File.Exists(prodVersionFile))
                {
                    string json = File.ReadAllText(prodVersionFile);
                    var manifest = JsonSerializer.Deserialize<UpdateManifest>(json, new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });

                    // A version.json that deserializes to null falls through to the installer
                    // scan.
                    if (manifest != null)
                    {
                        bool available = CompareVersions(manifest.Version, CurrentVersion) > 0;
                        string installerPath = Path.Combine(directoryPath, manifest.InstallerFileName);

                        return Task.FromResult(new UpdateCheckResult(
                            available,
                            CurrentVersion,
                            manifest.Version,
                            manifest.ReleaseNotes ?? "Latest developer build release.",
                            manifest.ReleaseDate,
                            installerPath,
                            IsLocalFile: true,
                            Sha256: manifest.Sha256));
                    }
                }

                // 2. Smart scan for *.exe installer files in directory
                var exeFiles = Directory.GetFiles(directoryPath, "ElraTro-Setup-*.exe");
                if (exeFiles.Length > 0)
                {
                    var parsedFiles = new List<(string Path, string Version, DateTime BuildDate)>();
                    // Only the first three numeric parts of the file name are taken as the
                    // version.
                    var versionRegex = new Regex(@"ElraTro-Setup-(\d+\.\d+\.\d+)", RegexOptions.IgnoreCase);

                    foreach (var file in exeFiles)
                    {
                        string fileName = Path.GetFileName(file);
                        var match = versionRegex.Match(fileName);
                        if (match.Success)
                        {
                            string fileVer = match.Groups[1].Value;
                            var info = File.GetLastWriteTime(file);
                            // The build date is the file's last-write time, not a date taken from
                            // the file name.
                            parsedFiles.Add((file, fileVer, info));
                        }
                    }

                    if (parsedFiles.Count > 0)
                    {
                        // Sort descending by version
                        parsedFiles.Sort((a, b) => CompareVersions(b.Version, a.Version));
                        var latest = parsedFiles.First();

                        bool available = CompareVersions(latest.Version, CurrentVersion) > 0;
                        // Scanned installers carry no Sha256, so VerifyHash accepts them
                        // unchecked.
                        return Task.FromResult(new UpdateCheckResult(
                            available,
                            CurrentVersion,
                            latest.Version,
                            $"Found installer: {Path.GetFileName(latest.Path)} (Built {latest.BuildDate:dd-MMM-yyyy HH:mm})",
                            latest.BuildDate,
                            latest.Path,
                            IsLocalFile: true));
                    }
                }

                return Task.FromResult(new UpdateCheckResult(
                    false,
                    CurrentVersion,
                    CurrentVersion,
                    "Application is up to date.",
                    null,
                    null,
                    IsLocalFile: true));
            }
            catch (Exception ex)
            {
                return Task.FromResult(new UpdateCheckResult(
                    false,
                    CurrentVersion,
                    CurrentVersion,
                    $"Local update check notice: {ex.Message}",
                    null,
                    null,
                    IsLocalFile: true));
            }
        }

        public async Task<string> StageUpdateAsync(
            UpdateCheckResult updateResult,
            IProgress<int>? progress = null,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(updateResult.InstallerPathOrUrl))
                throw new InvalidOperationException("No installer path or URL provided for this update.");

            Directory.CreateDirectory(_stagingDir);

            // Only the version being staged is kept in the staging folder.
            RemoveOldStagedFiles(keepVersion: updateResult.LatestVersion);

            // For a URL, only the path segment names the file, so a query string never reaches the
            // staged name. A relative string is used as it is.
            string fileName = Path.GetFileName(updateResult.IsLocalFile
                ? updateResult.InstallerPathOrUrl
                : new Uri(updateResult.InstallerPathOrUrl, UriKind.RelativeOrAbsolute).IsAbsoluteUri
                    ? new Uri(updateResult.InstallerPathOrUrl).AbsolutePath
                    : updateResult.InstallerPathOrUrl);

            if (string.IsNullOrWhiteSpace(fileName) || !fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                // This fallback name matches both the keep rule in RemoveOldStagedFiles and the
                // pattern in VersionFromInstallerName.
                fileName = $"ElraTro-Setup-{updateResult.LatestVersion}.exe";
            }

            // The download lands in a private .part file; only a verified file becomes
            // the installer under its real name, so an interrupted or corrupted download
            // can never be run.
            string partPath = Path.Combine(_stagingDir, $"{fileName}.{Guid.NewGuid().ToString("N").Substring(0, 8)}.part");

            try
            {
                if (updateResult.IsLocalFile)
                {
                    progress?.Report(10);
                    await Task.Run(() => File.Copy(updateResult.InstallerPathOrUrl, partPath, overwrite: true), cancellationToken);
                    progress?.Report(100);
                }
                else
                {
                    await DownloadAsync(updateResult.InstallerPathOrUrl, partPath, progress, cancellationToken);
                }

                VerifyHash(partPath, updateResult.Sha256);

                return MoveIntoPlace(partPath, Path.Combine(_stagingDir, fileName));
            }
            catch
            {
                // Any failure, including a cancelled download or a failed move, removes the temp
                // file and then rethrows to the caller.
                TryDelete(partPath);
                throw;
            }
        }

        private async Task DownloadAsync(string url, string targetPath, IProgress<int>? progress, CancellationToken cancellationToken)
        {
            HttpResponseMessage response;
            try
            {
                // ResponseHeadersRead makes the HttpClient timeout cover only the wait for
                // headers. A TaskCanceledException without caller cancellation is that timeout, 20
                // seconds when the client is built here.
                response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                throw new InvalidOperationException("The download did not start - the update site did not answer in time. Check the internet connection and try again.");
            }

            using (response)
            {
                // Error pages must never be saved and run: a non-success status (404
                // for a missing file, 5xx while the site updates) is a failed update,
                // not a bad installer.
                if (!response.IsSuccessStatusCode)
                    throw new InvalidOperationException(
                        $"The update could not be downloaded (the site answered {(int)response.StatusCode} {response.ReasonPhrase}). Try again later.");

                long totalBytes = response.Content.Headers.ContentLength ?? -1;
                await using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken);
                // CreateNew depends on the random suffix in the .part name, so two stagings of the
                // same installer never write to one file.
                await using var fileStream = new FileStream(targetPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true);

                var buffer = new byte[81920];
                long totalRead = 0;
                int lastPercent = -1;

                while (true)
                {
                    // Reads are bounded by the stall timeout rather than HttpClient's whole-download
                    // timeout, so a large installer on a slow site still finishes while a site that
                    // stalls completely is told apart from one that is merely slow.
                    using var stall = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    // A new linked source is made for each read, so the stall limit restarts with
                    // every chunk. A stall becomes a message, while cancellation by the caller
                    // still throws as cancellation.
                    stall.CancelAfter(_stallTimeout);

                    int read;
                    try
                    {
                        read = await contentStream.ReadAsync(buffer.AsMemory(0, buffer.Length), stall.Token);
                    }
                    catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                    {
                        throw new InvalidOperationException($"The download stopped (no data for {(int)_stallTimeout.TotalSeconds} seconds). Check the internet connection and try again.");
                    }
                    if (read == 0)
                    {
                        break;
                    }

                    await fileStream.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    totalRead += read;

                    if (totalBytes > 0)
                    {
                        // The value is long, so totalRead * 100 cannot overflow. For example,
                        // 45,000,000 of 90,000,000 bytes reports 50. Without a Content-Length,
                        // totalBytes is -1 and nothing is reported until the final 100.
                        int percent = (int)((totalRead * 100) / totalBytes);
                        if (percent != lastPercent)
                        {
                            progress?.Report(percent);
                            lastPercent = percent;
                        }
                    }
                }

                // A connection that drops mid-transfer must surface as a failed update, not
                // as a silently truncated installer that runs and crashes mid-setup.
                if (totalBytes > 0 && totalRead != totalBytes)
                    throw new InvalidOperationException($"The download was incomplete ({totalRead:N0} of {totalBytes:N0} bytes). Try again.");
                if (totalRead == 0)
                    throw new InvalidOperationException("The downloaded update was empty. Try again later.");

                progress?.Report(100);
            }
        }

        /// <summary>
        /// Puts a verified temp file at its real installer name. If that name cannot be
        /// replaced (for example because the file there is still in use), the verified
        /// update is filed under a time-stamped name instead.
        /// </summary>
        private static string MoveIntoPlace(string partPath, string targetPath)
        {
            try
            {
                File.Move(partPath, targetPath, overwrite: true);
                return targetPath;
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            // The time stamp goes before the extension, for example
            // ElraTro-Setup-2.1.0-143012.exe. The name still matches the version pattern and the
            // keep rule. Two fallbacks in the same second overwrite each other.
            string alternative = Path.Combine(
                Path.GetDirectoryName(targetPath)!,
                $"{Path.GetFileNameWithoutExtension(targetPath)}-{DateTime.Now:HHmmss}{Path.GetExtension(targetPath)}");
            File.Move(partPath, alternative, overwrite: true);
            return alternative;
        }

        /// <summary>
        /// Keeps the staging folder to the update now being applied: leftover .part
        /// downloads and installers of other versions are deleted. Best-effort - a file
        /// that cannot be deleted is simply tried again on the next cleanup.
        /// </summary>
        private void RemoveOldStagedFiles(string keepVersion)
        {
            try
            {
                foreach (var file in Directory.EnumerateFiles(_stagingDir))
                {
                    string name = Path.GetFileName(file);
                    bool download = name.EndsWith(".part", StringComparison.OrdinalIgnoreCase);
                    // Matching by containment keeps every installer whose name holds "-" plus the
                    // kept version, including time-stamped fallback copies.
                    bool oldInstaller = name.StartsWith("ElraTro-Setup-", StringComparison.OrdinalIgnoreCase)
                                        && !name.Contains("-" + keepVersion, StringComparison.OrdinalIgnoreCase);
                    if (download || oldInstaller)
                        TryDelete(file);
                }
            }
            catch
            {
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Checks the file against the SHA-256 the feed published, when the feed has
        /// published one. Installers without a recorded hash are accepted.
        /// </summary>
        private static void VerifyHash(string path, string? expectedSha256)
        {
            if (string.IsNullOrWhiteSpace(expectedSha256))
                return;

            using var stream = File.OpenRead(path);
            // ToHexString gives upper-case hex, so the feed value is trimmed and compared without
            // regard to case.
            string actualSha256 = Convert.ToHexString(SHA256.HashData(stream));
            stream.Dispose();
            if (!string.Equals(actualSha256, expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                // The bad file is deleted here. The caller's cleanup then finds nothing left to
                // delete.
                TryDelete(path);
                throw new InvalidOperationException("The downloaded update did not pass the integrity check (SHA-256 mismatch) and was deleted. Try again later.");
            }
        }

        /// <summary>The log the installer writes - in the staging folder, per version.</summary>
        public string InstallLogPath(string version) =>
            Path.Combine(_stagingDir, $"install-{CleanVersion(version)}.log");

        /// <summary>
        /// /CLOSEAPPLICATIONS lets the installer close a still-open copy of the app
        /// instead of waiting on it; the installer log goes to InstallLogPath.
        /// </summary>
        public string InstallerArguments(string version, bool silent) =>
            (silent ? "/SILENT /SP- /NORESTART /CLOSEAPPLICATIONS" : "/CLOSEAPPLICATIONS") +
            $" /LOG=\"{InstallLogPath(version)}\"";

        public void ApplyUpdateAndRestart(string stagedInstallerPath, bool silent = true)
        {
            if (!File.Exists(stagedInstallerPath))
                throw new FileNotFoundException("Staged update installer not found.", stagedInstallerPath);
            // The installer is a Windows setup program: elsewhere the verified installer stays staged.
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException($"The installer runs on Windows only; it is kept in {Path.GetDirectoryName(stagedInstallerPath)}.");

            // A name outside the installer pattern logs under "update". Any earlier log under that
            // name is cleared first too.
            string version = VersionFromInstallerName(stagedInstallerPath) ?? "update";
            // A stale log from an earlier attempt would make a clean run look failed.
            TryDelete(InstallLogPath(version));

            var startInfo = new ProcessStartInfo
            {
                FileName = stagedInstallerPath,
                Arguments = InstallerArguments(version, silent),
                UseShellExecute = true, // Requests admin elevation via UAC
                WorkingDirectory = Path.GetDirectoryName(stagedInstallerPath) ?? _stagingDir
            };

            try
            {
                // A declined Windows permission prompt (error 1223) gets its own message
                // that says what to do.
                if (Process.Start(startInfo) == null)
                    throw new InvalidOperationException("Windows did not start the installer.");
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                throw new InvalidOperationException("The update was not installed: the Windows permission prompt was declined. Press Update again and choose Yes.", ex);
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                throw new InvalidOperationException(
                    $"Windows could not start the installer ({ex.Message}). The installer is kept in {Path.GetDirectoryName(stagedInstallerPath)} - you can run it from there.", ex);
            }

            // The app exits right after a successful launch so the installer can replace its
            // files. This method never returns normally.
            Environment.Exit(0);
        }

        /// <summary>
        /// The outcome of the last install: reads the newest installer log written for a
        /// version above this build; null when none exists, the install finished, or the
        /// log cannot be read.
        /// </summary>
        public string? LastInstallProblem()
        {
            try
            {
                if (!Directory.Exists(_stagingDir)) return null;
                var log = Directory.EnumerateFiles(_stagingDir, "install-*.log")
                    .Select(f => (Path: f, Version: Path.GetFileNameWithoutExtension(f)["install-".Length..]))
                    .Where(x => CompareVersions(x.Version, CurrentVersion) > 0)
                    .OrderByDescending(x => File.GetLastWriteTimeUtc(x.Path))
                    .FirstOrDefault();
                return log.Path == null ? null : DescribeInstallLog(log.Version, File.ReadAllLines(log.Path), log.Path);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Names the failure behind an install that did NOT finish (the log never says
        /// "Installation process succeeded"). Null when the log shows a clean finish.
        /// Otherwise: the last error-like line and the log's path.
        /// </summary>
        public static string? DescribeInstallLog(string version, IReadOnlyList<string> lines, string logPath)
        {
            // One success line anywhere in the log counts as a clean finish, even when error lines
            // come before it.
            if (lines.Any(l => l.Contains("Installation process succeeded", StringComparison.OrdinalIgnoreCase)))
                return null;

            // Strip the leading timestamp of each log line: "2026-07-12 17:34:41.022     <message>".
            static string Strip(string l) => Regex.Replace(l, @"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d+\s+", "").Trim();
            // The last matching line wins, since it is the closest to where the installer stopped.
            string? last = lines.Select(Strip).LastOrDefault(l =>
                (l.StartsWith("Message box", StringComparison.OrdinalIgnoreCase) && l.Contains("Error", StringComparison.OrdinalIgnoreCase)) ||
                l.Contains("failed", StringComparison.OrdinalIgnoreCase)
                || l.Contains("error", StringComparison.OrdinalIgnoreCase)
                || l.Contains("Rolling back", StringComparison.OrdinalIgnoreCase)
                || l.Contains("aborted", StringComparison.OrdinalIgnoreCase)
                || l.Contains("Access is denied", StringComparison.OrdinalIgnoreCase)
                || l.Contains("being used by another process", StringComparison.OrdinalIgnoreCase));

            // An empty log means the installer wrote nothing, so it is reported as stopping before
            // it started.
            return $"The update to version {version} did not finish: {last ?? (lines.Count == 0 ? "the installer stopped before it started" : "the installer did not finish")}. " +
                   $"Close ElraTro and Sync Center and press Update again. Installer log: {logPath}";
        }

        private static string? VersionFromInstallerName(string path)
        {
            var m = Regex.Match(Path.GetFileName(path), @"ElraTro-Setup-(\d+\.\d+\.\d+)", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>
        /// 1. Strips 'v' prefix.
        /// 2. Parses as versions; falls back to a case-insensitive string comparison.
        /// 3. Returns a positive value if v1 > v2, negative if v1 < v2, 0 if equal.
        /// </summary>
        public static int CompareVersions(string v1, string v2)
        {
            string clean1 = CleanVersion(v1);
            string clean2 = CleanVersion(v2);

            // Version.TryParse needs two to four numeric parts. "2" or "2.1.0-beta" fall back to
            // ordinal text comparison, where "10.0" sorts below "9.0". Parsed values compare
            // numerically, so "v2.10.0" is newer than "2.9.1".
            if (Version.TryParse(clean1, out var sem1) && Version.TryParse(clean2, out var sem2))
                return sem1.CompareTo(sem2);

            return string.Compare(clean1, clean2, StringComparison.OrdinalIgnoreCase);
        }

        private static string CleanVersion(string ver)
        {
            // A missing version counts as 0.0.0, the lowest value, so it is never newer than a
            // real version.
            if (string.IsNullOrWhiteSpace(ver)) return "0.0.0";
            string v = ver.Trim();
            if (v.StartsWith("v", StringComparison.OrdinalIgnoreCase))
                v = v[1..];
            return v;
        }
    }
}
