/*
 * Fetches a helper executable over HTTP(S), confirms that its SHA-256 matches the expected hex
 * digest, keeps it in a per-user cache folder, and launches it through the shell. StartAsync
 * validates its inputs, reuses a cached copy whose hash matches, and otherwise downloads to a side
 * file, hashes it and moves it into place. LocalPath decides the cached file name. IsRunning stops
 * a second copy from starting. HashAsync produces the digest used by both the cache check and the
 * download check.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace ElraTro.Desktop.App.Infrastructure;

/// <summary>
/// Downloads, verifies, caches, and starts the separate Remote Support helper.
///
/// Security expectations:
/// - never launch an unverified helper binary;
/// - keep the attended-consent boundary outside this shared process;
/// - do not need to elevate the ERP process just to prepare the helper.
/// </summary>
public static class RemoteSupportHelper
{
    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElraTro", "Support");

    /// <summary>
    /// Takes the last segment of the URL path, so a path ending in /tools/Helper.exe gives
    /// Helper.exe. A name that is empty or does not end in .exe falls back to the fixed name. It
    /// throws on a relative URL, which StartAsync rejects first.
    /// </summary>
    public static string LocalPath(string helperUrl)
    {
        var name = Path.GetFileName(new Uri(helperUrl).AbsolutePath);
        if (string.IsNullOrWhiteSpace(name) || !name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            name = "ElraTro-RemoteSupport.exe";
        }

        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(invalid, '_');
        }

        return Path.Combine(Folder, name);
    }

    public static async Task<string> StartAsync(
        string helperUrl,
        string sha256,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        // Accepts only absolute http or https URLs. Because && binds tighter than ||, the URL is
        // rejected when parsing fails or the scheme is neither of the two.
        if (!Uri.TryCreate(helperUrl, UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Remote-support helper URL is not valid.");
        }

        if (string.IsNullOrWhiteSpace(sha256))
        {
            throw new InvalidOperationException("Remote-support helper integrity information is missing.");
        }

        // The digest is trimmed and lowercased so that it compares equal to HashAsync's lowercase
        // output.
        var expected = sha256.Trim().ToLowerInvariant();
        var path = LocalPath(helperUrl);
        Directory.CreateDirectory(Folder);

        // A cached file is reused only when its hash matches. It is launched only when no process
        // is already running from that path.
        if (File.Exists(path) && await HashAsync(path, ct) == expected)
        {
            if (!IsRunning(path))
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            return path;
        }
        // The cached file is missing or stale, but a helper is running from that path, so the file
        // on disk is left as it is.
        if (IsRunning(path))
        {
            // A previous helper is still running. Starting another copy would
            // only scatter sessions across processes; leave it untouched.
            return path;
        }

        progress?.Report("Downloading the remote-support helper…");
        // Downloading to a side file means the final path never holds unverified bytes. The
        // finally block removes this file after a failure, a hash mismatch or a cancellation.
        var tmp = path + ".download";
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            // Reading headers first lets the body stream to disk instead of being held in memory.
            using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();

            // The scoped block closes the file before it is hashed and moved.
            await using (var destination = File.Create(tmp))
            {
                await response.Content.CopyToAsync(destination, ct);
                await destination.FlushAsync(ct);
            }

            progress?.Report("Verifying download…");
            var actual = await HashAsync(tmp, ct);
            if (actual != expected)
            {
                throw new InvalidOperationException("Remote-support helper integrity check failed.");
            }

            // Overwriting replaces a stale cached copy with the verified one.
            File.Move(tmp, path, true);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            return path;
        }
        finally
        {
            if (File.Exists(tmp))
            {
                File.Delete(tmp);
            }
        }
    }

    /// <summary>
    /// Finds candidates by process name and confirms them by full executable path. A process whose
    /// module cannot be read counts as running. An enumeration failure reports not running.
    /// </summary>
    private static bool IsRunning(string path)
    {
        try
        {
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(path)))
            {
                using (process)
                {
                    try
                    {
                        if (string.Equals(process.MainModule?.FileName, path, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                    catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
                    {
                        // The process is still there, so treat it as running rather
                        // than risking a second helper process.
                        return true;
                    }
                }
            }
        }
        catch
        {
            // Process enumeration is best-effort.
        }

        return false;
    }

    private static async Task<string> HashAsync(string path, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, ct);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
