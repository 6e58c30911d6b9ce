using System.Security.Cryptography;
using System.Text.Json;
using BranoRel.Application.Features.CustomerSharing;

namespace BranoRel.Api.Services;

/// <summary>
/// Holds shared invoice PDFs on disk under ContentRoot/InvoiceLinks/ (path configurable via
/// InvoiceLinks:Folder, so it can move to NAS/removable storage without rebuilding).
/// Each link is a pair of files: &lt;token&gt;.pdf and &lt;token&gt;.json, plus a by-voucher/&lt;cid&gt;-&lt;vid&gt;.txt marker
/// pointing at the newest token for that bill. Writes are atomic (.partial -> rename).
/// </summary>
public sealed class InvoiceLinkStore : IInvoiceLinkStore
{
    /// <summary>Upper limit for a single uploaded bill PDF.</summary>
    public const int MaxPdfBytes = 10 * 1024 * 1024;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly System.Text.RegularExpressions.Regex TokenPattern = new(
        "^[A-Za-z0-9_-]{32}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    /// <summary>
    /// Reuses the one compiled TokenPattern instance, so every token check (path building, marker
    /// reads, purge) shares the same 32-character base64url shape.
    /// </summary>
    private static System.Text.RegularExpressions.Regex TokenShape() => TokenPattern;

    private readonly string _root;
    /// <summary>
    /// One writer at a time for SaveAsync and Purge, so a purge never deletes files between a save
    /// writing its PDF and writing its metadata or marker.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public InvoiceLinkStore(Microsoft.Extensions.Configuration.IConfiguration configuration,
                            Microsoft.AspNetCore.Hosting.IWebHostEnvironment env)
        : this(Folder(configuration, env.ContentRootPath))
    {
    }

    /// <summary>
    /// Normalised to a full path once, so every derived file path is absolute whatever the working
    /// directory later becomes.
    /// </summary>
    public InvoiceLinkStore(string root) => _root = Path.GetFullPath(root);

    /// <summary>Where the PDFs live. Override InvoiceLinks:Folder to put them on the NAS.</summary>
    public static string Folder(Microsoft.Extensions.Configuration.IConfiguration configuration, string contentRoot)
    {
        var configured = configuration["InvoiceLinks:Folder"];
        // A configured folder is used exactly as given, not combined with the content root.
        return string.IsNullOrWhiteSpace(configured) ? Path.Combine(contentRoot, "InvoiceLinks") : configured;
    }

    public string Root => _root;

    private string VoucherDir => Path.Combine(_root, "by-voucher");
    private string PdfPath(string token) => Path.Combine(_root, token + ".pdf");
    private string MetaPath(string token) => Path.Combine(_root, token + ".json");
    private string VoucherMarker(Guid companyId, Guid voucherId) =>
        Path.Combine(VoucherDir, $"{companyId:N}-{voucherId:N}.txt");

    /// <summary>Every real invoice PDF starts with "%PDF-". Checked server-side because the
    /// desktop client could be anything.</summary>
    public static bool LooksLikePdf(byte[] pdf) =>
        pdf.Length >= 5 && pdf[0] == 0x25 && pdf[1] == 0x50 && pdf[2] == 0x44 && pdf[3] == 0x46 && pdf[4] == 0x2D;

    public async Task<(string Token, DateTimeOffset ExpiresAt)> SaveAsync(
        Guid companyId, Guid voucherId, string fileName, byte[] pdf, DateTimeOffset now, CancellationToken ct)
    {
        if (companyId == Guid.Empty || voucherId == Guid.Empty)
            throw new ArgumentException("The bill is not known.");
        if (pdf.Length == 0 || pdf.Length > MaxPdfBytes)
            throw new ArgumentException("The PDF is empty or larger than 10 MB.");
        if (!LooksLikePdf(pdf))
            throw new ArgumentException("That is not a PDF.");

        // 24 random bytes encode to exactly 32 base64url characters with no padding (24 * 4 / 3 =
        // 32), which is what TokenPattern requires.
        var token = Base64Url(RandomNumberGenerator.GetBytes(24));
        var expires = now.AddDays(7);
        var meta = new Meta(companyId, voucherId, SafeFileName(fileName), now, expires,
            Convert.ToHexString(SHA256.HashData(pdf)).ToLowerInvariant());

        // The gate is taken only after validation and hashing, so rejected or slow-to-hash uploads
        // never hold up other writers.
        await _gate.WaitAsync(ct);
        try
        {
            Directory.CreateDirectory(VoucherDir);
            // PDF before metadata: Find needs the metadata first, so a link never resolves before
            // its PDF is complete.
            await WriteAtomicAsync(PdfPath(token), pdf, ct);
            await WriteAtomicAsync(MetaPath(token), JsonSerializer.SerializeToUtf8Bytes(meta, Json), ct);

            // Point the bill at the newest link; the old one is removed.
            var marker = VoucherMarker(companyId, voucherId);
            if (File.Exists(marker))
            {
                // Trimmed and shape-checked before use, because a hand-edited or damaged marker
                // must not turn into a path outside the folder.
                var old = (await File.ReadAllTextAsync(marker, ct)).Trim();
                if (TokenShape().IsMatch(old) && old != token)
                    Remove(old);
            }
            // The marker is rewritten only after the new link is fully on disk, so it never points
            // at a half-written token.
            await WriteAtomicAsync(marker, System.Text.Encoding.ASCII.GetBytes(token), ct);
        }
        finally
        {
            _gate.Release();
        }
        return (token, expires);
    }

    public InvoiceLinkFile? Find(string token, DateTimeOffset now)
    {
        // Rejecting anything but the token shape keeps a request value from naming arbitrary files
        // via PdfPath or MetaPath.
        if (string.IsNullOrEmpty(token) || !TokenShape().IsMatch(token)) return null;
        var meta = ReadMeta(token);
        // Expiry is exclusive of now: a link expiring exactly at now is already gone. Unreadable
        // metadata also yields null.
        if (meta is null || meta.ExpiresAt <= now) return null;
        var path = PdfPath(token);
        return File.Exists(path)
            ? new InvoiceLinkFile(path, meta.FileName, meta.CompanyId, meta.VoucherId, meta.ExpiresAt)
            : null;
    }

    public int Purge(DateTimeOffset now)
    {
        if (!Directory.Exists(_root)) return 0;
        var removed = 0;
        // Synchronous wait because Purge is synchronous; it blocks the purge thread while a save
        // holds the gate.
        _gate.Wait();
        try
        {
            // Expired links.
            foreach (var meta in Directory.GetFiles(_root, "*.json"))
            {
                var token = Path.GetFileNameWithoutExtension(meta);
                if (!TokenShape().IsMatch(token)) continue;
                var info = ReadMeta(token);
                var expired = info is not null
                    ? info.ExpiresAt <= now
                    : File.GetLastWriteTimeUtc(meta) < now.UtcDateTime.AddDays(-7); // corrupt meta
                if (expired)
                {
                    Remove(token);
                    removed++;
                }
            }

            // A PDF whose metadata is missing can never be served; drop it once it is clearly
            // not an upload that is still in flight.
            foreach (var pdf in Directory.GetFiles(_root, "*.pdf"))
            {
                var token = Path.GetFileNameWithoutExtension(pdf);
                // The one-hour grace covers a save that has written the PDF but not yet renamed
                // its metadata into place.
                if (!File.Exists(MetaPath(token)) &&
                    File.GetLastWriteTimeUtc(pdf) < now.UtcDateTime.AddHours(-1))
                    TryDelete(pdf);
            }

            // Stale .partial files from an upload killed mid-flight.
            foreach (var partial in Directory.GetFiles(_root, "*.partial"))
                if (File.GetLastWriteTimeUtc(partial) < now.UtcDateTime.AddHours(-1))
                    TryDelete(partial);

            // Markers whose link is gone.
            if (Directory.Exists(VoucherDir))
                foreach (var marker in Directory.GetFiles(VoucherDir, "*.txt"))
                {
                    string token;
                    // An unreadable marker is skipped and retried next hour rather than failing
                    // the whole purge.
                    try { token = File.ReadAllText(marker).Trim(); }
                    catch { continue; }
                    if (!TokenShape().IsMatch(token) || !File.Exists(MetaPath(token)))
                        TryDelete(marker);
                }
        }
        finally
        {
            _gate.Release();
        }
        return removed;
    }

    private Meta? ReadMeta(string token)
    {
        try
        {
            var path = MetaPath(token);
            return File.Exists(path)
                ? JsonSerializer.Deserialize<Meta>(File.ReadAllBytes(path), Json)
                : null;
        }
        catch
        {
            // Any read or parse failure counts as missing metadata; callers treat that as not
            // found.
            return null;
        }
    }

    private void Remove(string token)
    {
        TryDelete(PdfPath(token));
        TryDelete(MetaPath(token));
    }

    private static async Task WriteAtomicAsync(string path, byte[] bytes, CancellationToken ct)
    {
        var tmp = path + ".partial";
        await File.WriteAllBytesAsync(tmp, bytes, ct);
        // Rename with overwrite makes the final file appear whole; readers see either the old
        // content or the new, never a partial write.
        File.Move(tmp, path, overwrite: true);
    }

    private static void TryDelete(string path)
    {
        // Errors are swallowed so one locked or vanished file cannot abort a save or a purge;
        // leftovers are retried by the next purge.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>The client-supplied name is served back as attachment;filename=, so strip
    /// anything that could break the header or escape the download folder.</summary>
    public static string SafeFileName(string? name)
    {
        var invalid = Path.GetInvalidFileNameChars().Concat(new[] { '/', '\\', ':', '"', '\r', '\n' }).ToHashSet();
        var cleaned = new string((name ?? string.Empty).Trim()
            .Select(c => invalid.Contains(c) || char.IsControl(c) ? '-' : c).ToArray()).Trim(' ', '.', '-');
        if (string.IsNullOrEmpty(cleaned)) cleaned = "invoice";
        if (!cleaned.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) cleaned += ".pdf";
        // 116 characters plus ".pdf" keeps the result at the 120-character limit while still
        // ending in .pdf.
        return cleaned.Length <= 120 ? cleaned : cleaned[..116] + ".pdf";
    }

    private sealed record Meta(Guid CompanyId, Guid VoucherId, string FileName,
                               DateTimeOffset CreatedAt, DateTimeOffset ExpiresAt, string Sha256);
}
