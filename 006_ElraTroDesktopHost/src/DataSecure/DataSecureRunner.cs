using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Common.Security;
using BranoRel.Application.Features.Companies.Dtos;
using BranoRel.Application.Features.Companies.Queries;
using BranoRel.Domain.Entities.Accounting;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ElraTro.Desktop.Host.DataSecure;

/// <summary>
/// Automatic Data Secure engine.
///
/// Every <see cref="Tick"/> it looks for companies whose data actually changed since the last
/// successful upload. The change watch is the per-company version in <see cref="DataChangeSignal"/>.
/// Only the companies that did change are encrypted on this PC and sent. Encryption happens on
/// this PC with the key that never leaves it, so the cloud copy is worthless without the passphrase.
///
/// Every few hours all companies are checked again, which also covers changes that were never
/// signalled.
/// </summary>
public sealed class DataSecureRunner : BackgroundService
{
    private static readonly TimeSpan Tick = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan FullCheckEvery = TimeSpan.FromHours(6);
    private static readonly TimeSpan DailyRetryAfterFailure = TimeSpan.FromMinutes(30);

    /// <summary>
    /// A company whose data is still changing is uploaded only once the writes have been quiet
    /// for this long.
    /// </summary>
    private static readonly TimeSpan QuietBeforeBackup = TimeSpan.FromSeconds(60);

    public static readonly JsonSerializerOptions BackupJson = new() { PropertyNameCaseInsensitive = true, WriteIndented = false };

    private readonly IServiceProvider _services;
    private readonly ILogger<DataSecureRunner> _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly ConcurrentDictionary<Guid, (long Local, long Dump)> _safe = new();
    /// <summary>
    /// Set at construction, so the first full re-check comes FullCheckEvery after the service
    /// starts, not on the first tick.
    /// </summary>
    private DateTime _lastFullCheckUtc = DateTime.UtcNow;

    public DataSecureRunner(IServiceProvider services, ILogger<DataSecureRunner> logger)
    {
        _services = services;
        _logger = logger;
        Current = this;
    }

    public static DataSecureRunner? Current { get; private set; }

    /// <summary>True while a backup is running.</summary>
    public bool IsRunning { get; private set; }

    /// <summary>What the running backup is doing right now.</summary>
    public string? Progress { get; private set; }

    /// <summary>Raised whenever progress or the running state changes.</summary>
    public event Action? Changed;

    /// <summary>
    /// The next run checks every company again.
    /// </summary>
    public void ResetChangeTracking() => _safe.Clear();

    private void Report(string text, bool? running = null)
    {
        Progress = text;
        if (running is bool flag)
        {
            IsRunning = flag;
        }

        // Exceptions thrown by subscribers are swallowed, so a failing UI handler cannot abort a
        // backup.
        try { Changed?.Invoke(); } catch { }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Wait a while after startup, then start the watch.
        try
        {
            await Task.Delay(TimeSpan.FromMinutes(2), stoppingToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // The loop re-reads the settings on every tick. Changes the user makes take effect within
        // one Tick, with no restart needed.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var s = DataSecureSettings.Load();
                var now = DateTime.UtcNow;

                if (now - _lastFullCheckUtc >= FullCheckEvery)
                {
                    _safe.Clear();
                    _lastFullCheckUtc = now;
                }

                // Do not upload half of a day's entries: wait until the writes stop.
                var quiet = now - DataChangeSignal.LastChangeUtc >= QuietBeforeBackup;

                // The last check is more than two intervals old: catch up even while writes
                // are still going on.
                var overdue = s.LastCheckUtc is { } last4 && s.Interval is { } every && (now - last4) > every * 2;

                if (s.Enabled && s.HasKey && IsDue(s, now) && (quiet || overdue))
                {
                    await RunAsync(force: false, stoppingToken);
                }
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogWarning(ex, "Data Secure check failed");
            }

            try
            {
                await Task.Delay(Tick, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    public static bool IsDue(DataSecureSettings s, DateTime nowUtc)
    {
        if (s.Interval is { } every)
        {
            // 20 seconds of grace, so a tick landing just before the interval is up still counts.
            var last = s.LastCheckUtc;
            // The check last > nowUtc makes a clock moved backwards count as due. Example: with a
            // 1 h interval and a last check at 10:00:00, a tick at 10:59:45 is already due.
            return last is null || last.Value > nowUtc || nowUtc - last.Value >= every - TimeSpan.FromSeconds(20);
        }

        // Daily: due once today's slot has been reached and no backup succeeded since.
        var slot = s.DueSlotUtc(nowUtc);
        if (s.LastSuccessUtc is null || s.LastSuccessUtc.Value < slot)
        {
            // A failed attempt in this slot must not be retried on every 60 s tick: retry
            // after DailyRetryAfterFailure instead.
            return s.LastAttemptUtc is not { } attempt || attempt < slot || nowUtc - attempt > DailyRetryAfterFailure;
        }

        return false;
    }

    /// <summary>Backup everything now. One run at a time.</summary>
    public async Task<string?> RunAsync(bool force, CancellationToken ct)
    {
        // A zero timeout returns at once instead of queueing. A manual run that overlaps a
        // scheduled run gets this message rather than waiting.
        if (!await _gate.WaitAsync(0, ct))
        {
            return "A Data Secure backup is already running.";
        }

        var startedUtc = DateTime.UtcNow;
        var s = DataSecureSettings.Load();
        var sentHashes = new Dictionary<string, string>();
        try
        {
            Report(force ? "Checking every company..." : "Checking for changes...", running: true);

            // The key check comes before any network call, so a PC without its key records the
            // error without contacting the server.
            var key = s.ReadKey() ?? throw new InvalidOperationException("The Data Secure key of this PC is missing or was set on another computer. Open Data Secure and enter the passphrase again.");
            using var client = new DataSecureClient();

            if (!client.HasLicense)
            {
                throw new InvalidOperationException("ElraTro is not activated on this computer, so Data Secure cannot run.");
            }

            // The subscription is checked before the database is read: nothing is exported for a
            // licence that is off (and this also asks the server instead of trusting the local file).
            var status = await client.StatusAsync(ct);
            if (!status.Ok)
            {
                throw new InvalidOperationException(status.Error ?? "The licence server did not answer. Data Secure will try again shortly.");
            }

            if (status.UploadsOff)
            {
                throw new InvalidOperationException("New cloud backups are switched off for this licence. The cloud backups already kept can still be restored. Contact your ElraTro dealer.");
            }

            // Another PC of the same licence changed the passphrase: continuing would upload
            // companies sealed with a key this PC no longer has.
            if (!string.IsNullOrEmpty(status.KeyCheck) && !string.Equals(status.KeyCheck, s.KeyCheck, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("The Data Secure passphrase of this licence was changed on another PC. Open Data Secure on this PC and enter the new passphrase.");
            }

            List<(Guid Id, string Name)> companies;
            {
                using var scope = _services.CreateScope();
                var companiesDbContext = scope.ServiceProvider.GetRequiredService<IApplicationDbContext>();
                // The query projects to an anonymous type first, because tuple literals cannot
                // appear in the expression tree EF Core translates. The conversion to tuples runs
                // in memory.
                companies = (await companiesDbContext.Companies.AsNoTracking().Select(c => new { c.Id, c.Name }).ToListAsync(ct))
                    .Select(c => (c.Id, c.Name))
                    .ToList();
            }

            // Reaching here throws, so it is recorded as LastError and never counts as a success.
            if (companies.Count == 0)
            {
                throw new InvalidOperationException("There is no company on this PC to back up.");
            }

            var failures = new List<string>();
            long sentBytes = 0;
            var sent = 0;
            var safe = 0;

            foreach (var (id, name) in companies)
            {
                ct.ThrowIfCancellationRequested();

                var version = DataChangeSignal.Version(id);
                // This skip happens without reading the database. _safe is emptied every
                // FullCheckEvery and by ResetChangeTracking, so a company skipped here is
                // re-exported at the latest on the next full check. A force run never skips here.
                if (!force && _safe.TryGetValue(id, out var asked) && asked.Local == version.Company && asked.Dump == version.All)
                {
                    safe++;
                    continue;
                }

                var hash = id.ToString("N");
                // A fresh GUID in the name keeps parallel or leftover temp files apart, and
                // FileMode.CreateNew below throws rather than overwriting an existing file.
                var tempFile = Path.Combine(Path.GetTempPath(), $"elratro-datasecure-{Guid.NewGuid():N}.ecds");
                try
                {
                    // Each company gets its own DI scope, so its DbContexts are disposed right
                    // after the export instead of living for the whole backup run.
                    CompanyBackupDto backup;
                    {
                        Report($"Reading {name}...");
                        using var scope = _services.CreateScope();
                        var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
                        backup = await mediator.Send(new ExportCompanyBackupQuery(id), ct);
                    }

                    var saveHash = ContentHash(backup);
                    // The version moved but the content matches what was last uploaded, for
                    // example after a write that was undone. The company is marked safe without an
                    // upload. Because ExportedAtUtc is left out of the hash, a re-export alone
                    // never causes an upload.
                    if (s.CompanyHashes.TryGetValue(hash, out var kept) && kept == saveHash)
                    {
                        _safe[id] = version;
                        safe++;
                        continue;
                    }

                    Report($"Backing up {name}...");
                    await using (var outFile = new FileStream(tempFile, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        // The backup is gzipped before it is encrypted. ToRestorePayload relies on
                        // the gzip header to recognise this format.
                        using var plainIn = new MemoryStream(Pack(backup), writable: false);
                        DataSecureCrypto.Encrypt(plainIn, outFile, key);
                    }

                    // The date of the latest entry and the voucher count go along with the upload.
                    var response = await client.UploadAsync(
                        tempFile,
                        name,
                        hash,
                        backup.ExportedAtUtc,
                        s.KeyCheck,
                        new Progress<double>(p => Report($"Sending {name} to the cloud... {p:P0}")),
                        ct,
                        backup.LastTransactionAtUtc,
                        backup.Vouchers.Count);

                    if (!response.Ok)
                    {
                        failures.Add($"{name}: {response.Error}");
                        // A rejected upload leaves _safe and the stored hash untouched, so the
                        // next due run tries this company again.
                        continue;
                    }

                    // Remember it as safe; the settings save below keeps this map.
                    sentHashes[hash] = saveHash;
                    s.CompanyHashes[hash] = saveHash;
                    _safe[id] = version;
                    // The encrypted file's size is read here, before finally deletes it.
                    sentBytes += new FileInfo(tempFile).Length;
                    sent++;
                    safe++;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "Data Secure backup of {Company} failed", name);
                    failures.Add($"{name}: {ex.GetBaseException().Message}");
                }
                finally
                {
                    try
                    {
                        if (File.Exists(tempFile))
                        {
                            File.Delete(tempFile);
                        }
                    }
                    catch { }
                }
            }

            // All per-company failures are joined into one stored error, and one success timestamp
            // is withheld for all of them.
            var error = failures.Count == 0 ? null : string.Join(" | ", failures);
            Save(s.KeyCheck, sentHashes, all =>
            {
                // Both times are set to startedUtc, not the finish time. The next interval is
                // measured from the start of this run, so a long upload does not push the schedule
                // back.
                all.LastCheckUtc = all.LastAttemptUtc = startedUtc;
                // safe also counts companies skipped as unchanged, not only those uploaded in this
                // run.
                all.LastCompanies = safe;
                if (sent > 0)
                {
                    all.LastUploadUtc = DateTime.UtcNow;
                    all.LastSizeBytes = sentBytes;
                }

                if (error is null)
                {
                    // A run counts as a success only with no failures at all. For a daily
                    // schedule, one failed company makes IsDue retry the whole slot after
                    // DailyRetryAfterFailure. Companies already sent are skipped then by _safe or
                    // by their hash.
                    all.LastSuccessUtc = startedUtc;
                }

                all.LastError = error;
            });

            Report(error is null
                ? sent == 0 ? "All companies are safe in the cloud (nothing changed)." : $"Cloud backup done: {sent} compan{(sent == 1 ? "y" : "ies")} sent."
                : "Cloud backup finished with problems.", running: false);

            return error;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            var message = ex.GetBaseException().Message;
            Save(s.KeyCheck, sentHashes, all =>
            {
                all.LastCheckUtc = all.LastAttemptUtc = startedUtc;
                all.LastError = message;
            });

            Report("Cloud backup failed.", running: false);
            return message;
        }
        finally
        {
            // This covers cancellation, which neither catch handles. IsRunning must not stay true
            // after the gate is released.
            if (IsRunning)
            {
                Report(Progress!, running: false);
            }

            _gate.Release();
        }
    }

    /// <summary>
    /// Re-reads the settings the user may have changed while an upload was running before saving,
    /// so they are not overwritten with the values this run started from.
    /// </summary>
    private static void Save(string? keyCheck, Dictionary<string, string> sentHashes, Action<DataSecureSettings> apply)
    {
        var s = DataSecureSettings.Load();
        // Hashes sent under this run's key are merged only if the stored key check is still the
        // same. If the key changed mid-run, those hashes would mark companies as safe that were
        // sealed with the old key, and they would never be re-sent.
        if (s.KeyCheck == keyCheck)
        {
            foreach (var (company, hash) in sentHashes)
            {
                s.CompanyHashes[company] = hash;
            }
        }

        apply(s);
        s.Save();
    }

    /// <summary>
    /// Hash of the backup content, ignoring when it was exported.
    /// </summary>
    public static string ContentHash(CompanyBackupDto backup)
    {
        // ExportedAtUtc is blanked for the hash and restored in finally, even if serialising
        // throws. Two exports of the same data then give the same hash. The DTO is mutated
        // meanwhile, so it must not be read elsewhere during this call.
        var exportedAt = backup.ExportedAtUtc;
        backup.ExportedAtUtc = default;
        try
        {
            return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(backup, BackupJson))).ToLowerInvariant();
        }
        finally
        {
            backup.ExportedAtUtc = exportedAt;
        }
    }

    public static byte[] Pack(CompanyBackupDto backup)
    {
        using var ms = new MemoryStream();

        using (var zip = new GZipStream(ms, CompressionLevel.Optimal, leaveOpen: true))
        {
            JsonSerializer.Serialize(zip, backup, BackupJson);
        }

        return ms.ToArray();
    }

    /// <summary>
    /// Turns a Data Secure plaintext back into the passphrase-protected envelope the company
    /// restore understands, with the default "connect" secret.
    /// </summary>
    public static string ToRestorePayload(byte[] plain)
    {
        // 0x1F 0x8B is the gzip magic number that starts every GZipStream output.
        if (plain.Length > 2 && plain[0] == 0x1F && plain[1] == 0x8B)
        {
            using var zip = new GZipStream(new MemoryStream(plain), CompressionMode.Decompress);
            using var reader = new StreamReader(zip, Encoding.UTF8);
            return BackupEncryptionHelper.EncryptJson(reader.ReadToEnd(), "connect");
        }

        // Without the gzip header the plaintext is returned as text.
        return Encoding.UTF8.GetString(plain);
    }
}
