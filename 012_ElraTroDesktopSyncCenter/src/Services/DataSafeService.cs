/*
 * Takes a full copy of the ERP database, encrypts it and uploads it to HQ in parts, and keeps the
 * schedule and the last result in the Sync Center settings store. GetStateAsync reads those
 * settings, and IsDue uses them to decide whether a scheduled run should start. BackupAsync builds
 * a change fingerprint, gets the branch key from HQ, writes the dump or .bak file, encrypts it
 * with EncryptAsync, hashes it, and streams it from the offset HQ reports. A success saves the
 * time, the message and the fingerprint, while a failure saves only the failed flag and the
 * message. The local files are deleted whether the run succeeds, fails or is cancelled.
 */
using System.Security.Cryptography;
using BranoRel.Application.Features.BranchSync.DataSafe;
using ElraTro.Desktop.Setup;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace ElraTro.Desktop.SyncCenter.Services;

/// <summary>What the Data Safe panel shows: the schedule and how the last backup went.</summary>
public sealed record DataSafeState(bool Enabled, int IntervalHours, DateTimeOffset? LastBackupUtc, bool LastOk, string? LastResult);

/// <summary>How one backup run ended; Done is false when nothing was sent.</summary>
public sealed record DataSafeOutcome(bool Done, string Message);

/// <summary>
/// Data Safe: a full copy of the branch's ERP database (SQL Server BACKUP, copy-only; pg_dump -Fc on PostgreSQL), encrypted
/// with the branch key HQ hands out and uploaded to HQ in parts. The schedule and the last result
/// live in the Sync Center database's settings.
/// </summary>
public sealed class DataSafeService
{
    /// <summary>
    /// Settings keys in the Sync Center store, with values kept as strings: booleans as
    /// bool.ToString, the backup time as round-trip "o" text.
    /// </summary>
    private const string EnabledKey = "DataSafe.Enabled";
    private const string IntervalKey = "DataSafe.IntervalHours";
    private const string LastBackupKey = "DataSafe.LastBackupUtc";
    private const string LastOkKey = "DataSafe.LastOk";
    private const string LastResultKey = "DataSafe.LastResult";
    /// <summary>
    /// Holds the "vouchers|last outbox sequence" fingerprint from the last successful upload, which
    /// lets an automatic run skip an unchanged database.
    /// </summary>
    private const string LastChangeKey = "DataSafe.LastChange";

    public static IReadOnlyList<int> IntervalChoices { get; } = [1, 2, 4, 8, 12, 24];

    private readonly SyncCenterDatabase _store;
    private readonly ErpDatabase _erp;

    public DataSafeService(SyncCenterDatabase store, ErpDatabase erp)
    {
        _store = store;
        _erp = erp;
    }

    public async Task<DataSafeState> GetStateAsync(CancellationToken ct = default)
    {
        var s = await _store.GetSettingsAsync(ct);
        return new DataSafeState(
            !bool.TryParse(s.GetValueOrDefault(EnabledKey), out var enabled) || enabled,
            int.TryParse(s.GetValueOrDefault(IntervalKey), out var hours) && hours > 0 ? hours : 4,
            DateTimeOffset.TryParse(s.GetValueOrDefault(LastBackupKey), out var last) ? last : null,
            !bool.TryParse(s.GetValueOrDefault(LastOkKey), out var ok) || ok,
            s.GetValueOrDefault(LastResultKey));
    }

    public Task SaveScheduleAsync(bool enabled, int intervalHours, CancellationToken ct = default)
        => _store.SaveSettingsAsync(new Dictionary<string, string?>
        {
            [EnabledKey] = enabled.ToString(),
            [IntervalKey] = intervalHours.ToString()
        }, ct);

    /// <summary>Due when switched on and the interval has passed since the last backup (or there was none).</summary>
    public static bool IsDue(DataSafeState state, DateTimeOffset nowUtc)
        => state.Enabled && (state.LastBackupUtc is not { } last || nowUtc - last >= TimeSpan.FromHours(state.IntervalHours));

    /// <summary>
    /// Converts bytes to binary megabytes with one decimal, so 1,572,864 bytes gives "1.5 MB" (the
    /// separators follow the current culture).
    /// </summary>
    public static string Mb(long bytes) => $"{bytes / 1024d / 1024d:N1} MB";

    public async Task<DataSafeOutcome> BackupAsync(SyncCenterSettings settings, bool userInitiated, IProgress<string> progress, CancellationToken ct)
    {
        var state = await GetStateAsync(ct);
        var catalog = ErpDatabase.IsPostgreSql
            ? new NpgsqlConnectionStringBuilder(_erp.ConnectionString).Database
            : new SqlConnectionStringBuilder(_erp.ConnectionString).InitialCatalog;
        // Falls back to a fixed database name when the connection string names none. The name is
        // used in the file name, in the SQL Server BACKUP statement, as the pg_dump target, and in
        // the request sent to HQ.
        var database = string.IsNullOrWhiteSpace(catalog) ? "ElraTro" : catalog;
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BranoRel", "DataSafe");
        // Uses local time to the second, so two runs within the same second would get the same
        // path.
        var bak = Path.Combine(folder, $"{database}-{DateTime.Now:yyyyMMdd_HHmmss}{(ErpDatabase.IsPostgreSql ? ".dump" : ".bak")}");
        var enc = bak + ".enc";
        try
        {
            progress.Report("Reading what changed...");
            int vouchers;
            DateOnly? lastVoucherDate;
            string change;
            await using (var db = _erp.Open())
            {
                var ofCompany = db.Vouchers.AsNoTracking().Where(v => v.CompanyId == settings.LocalCompanyId);
                vouchers = await ofCompany.CountAsync(ct);
                lastVoucherDate = await ofCompany.MaxAsync(v => (DateOnly?)v.VoucherDate, ct);
                var lastEvent = await db.SyncOutboxEvents.AsNoTracking().Where(e => e.CompanyId == settings.LocalCompanyId)
                    .MaxAsync(e => (long?)e.SequenceNumber, ct);
                // With no outbox events for the company, lastEvent is null, so 120 vouchers give
                // "120|", and one new event changes this to something like "120|57".
                change = $"{vouchers}|{lastEvent}";
            }

            // An automatic run skips a database that has not changed, but still backs up once a day.
            var unchanged = (await _store.GetSettingsAsync(ct)).GetValueOrDefault(LastChangeKey) == change;
            // The skip needs an automatic run, an unchanged fingerprint and a last backup under a
            // day old. An unchanged database last backed up 25 hours ago is still sent, and a
            // user-started run is always sent.
            if (!userInitiated && unchanged && state.LastBackupUtc is { } lastBackup && DateTimeOffset.UtcNow - lastBackup < TimeSpan.FromDays(1))
            {
                return new DataSafeOutcome(false, "Nothing changed since the last Data Safe backup.");
            }

            using var hq = new HqClient(settings.HqUrl, settings.HqCompanyId, settings.CredentialId, settings.UnprotectSecret(), TimeSpan.FromMinutes(10));
            // The key is fetched before any file is written, so a branch without a key fails
            // before the dump is made.
            var key = await hq.GetDataSafeKeyAsync(settings.BranchId, ct)
                ?? throw new InvalidOperationException("HQ gave no Data Safe key for this branch.");

            progress.Report("Backing up the ERP database...");
            Directory.CreateDirectory(folder);
            long databaseBytes;
            if (ErpDatabase.IsPostgreSql)
            {
                await using var pg = new NpgsqlConnection(_erp.ConnectionString);
                await pg.OpenAsync(ct);
                await using var size = new NpgsqlCommand("SELECT pg_database_size(current_database())", pg);
                // pg_database_size returns bigint, which arrives as a long. The size is reported
                // to HQ as the database size, separately from the encrypted file size.
                databaseBytes = (long)(await size.ExecuteScalarAsync(ct))!;
                await DatabaseBackupService.RunPgToolAsync("pg_dump", new NpgsqlConnectionStringBuilder(_erp.ConnectionString), ["-Fc", "-f", bak, database], ct);
            }
            else
            await using (var conn = new SqlConnection(_erp.ConnectionString))
            {
                await conn.OpenAsync(ct);
                await using var size = conn.CreateCommand();
                // sys.database_files gives sizes in 8 KB pages, so the sum times 8192 is the size
                // in bytes. For example, 131,072 pages gives 1 GiB.
                size.CommandText = "SELECT CAST(SUM(CAST(size AS bigint)) * 8192 AS bigint) FROM sys.database_files";
                databaseBytes = (long)(await size.ExecuteScalarAsync(ct))!;
                await using var backup = conn.CreateCommand();
                // A timeout of 0 lets a long BACKUP run without the client cancelling it.
                backup.CommandTimeout = 0;
                // The name is put in brackets with any ] doubled, and the path goes in as a
                // parameter. COPY_ONLY keeps this backup out of the database's regular backup
                // chain, INIT overwrites the file, and CHECKSUM verifies pages as they are
                // written.
                backup.CommandText = $"BACKUP DATABASE [{database.Replace("]", "]]")}] TO DISK = @path WITH COPY_ONLY, INIT, CHECKSUM";
                backup.Parameters.AddWithValue("@path", bak);
                await backup.ExecuteNonQueryAsync(ct);
            }

            progress.Report("Encrypting...");
            await EncryptAsync(bak, enc, Convert.FromBase64String(key.KeyBase64), ct);
            var size2 = new FileInfo(enc).Length;
            // The limit is checked against the encrypted size, which is the number of bytes
            // actually uploaded.
            if (size2 > DataSafeRules.MaxBackupBytes)
            {
                throw new InvalidOperationException($"the backup is {Mb(size2)}, more than HQ accepts.");
            }
            string sha;
            await using (var read = File.OpenRead(enc))
            {
                // A lowercase hex SHA-256 of the encrypted file, sent with the start request
                // alongside its size.
                sha = Convert.ToHexString(await SHA256.HashDataAsync(read, ct)).ToLowerInvariant();
            }

            var upload = await hq.StartDataSafeBackupAsync(settings.BranchId, new StartDataSafeBackupRequest(
                DateTimeOffset.UtcNow, size2, sha, databaseBytes, key.Version, database, SyncEngine.AppVersion(),
                vouchers, lastVoucherDate, Environment.MachineName), ct)
                ?? throw new InvalidOperationException("HQ did not start the upload.");

            await using (var read = File.OpenRead(enc))
            {
                // Uses HQ's part size when it gives a positive one, otherwise the shared default.
                var buffer = new byte[upload.PartSize > 0 ? upload.PartSize : DataSafeRules.PartSize];
                // Starting at HQ's ReceivedBytes lets an upload HQ already holds in part continue
                // instead of starting over.
                var offset = upload.ReceivedBytes;
                while (offset < size2)
                {
                    // The position is set from the offset HQ returns, not from how far the stream
                    // has read, so each part starts where HQ says it needs the next byte.
                    read.Position = offset;
                    // The last part can be shorter than the buffer, so only the n bytes read are
                    // sent.
                    var n = await read.ReadAtLeastAsync(buffer, buffer.Length, throwOnEndOfStream: false, ct);
                    // For example, offset 50 MB of a 200 MB file reports 25%. The percentage is
                    // reported before each part, so 100% is never shown.
                    progress.Report($"Sending to HQ... {offset * 100 / size2}%");
                    offset = await hq.PutDataSafePartAsync(settings.BranchId, upload.Id, offset, buffer.AsMemory(0, n), ct);
                }
            }

            // If HQ returns nothing here, the local UTC time is recorded as the backup time
            // instead.
            var done = await hq.CompleteDataSafeBackupAsync(settings.BranchId, upload.Id, ct);
            var message = $"Data Safe backup sent to HQ: {Mb(size2)}, {vouchers} voucher(s).";
            // The fingerprint is saved only on success, so a failed run never makes the next
            // automatic run skip.
            await _store.SaveSettingsAsync(new Dictionary<string, string?>
            {
                [LastBackupKey] = (done?.TakenAtUtc ?? DateTimeOffset.UtcNow).ToString("o"),
                [LastOkKey] = bool.TrueString,
                [LastResultKey] = message,
                [LastChangeKey] = change
            }, ct);
            await _store.LogAsync("Info", message, ct);
            return new DataSafeOutcome(true, message);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed on and not recorded as a failed backup, and the finally block
            // still removes the files.
            throw;
        }
        catch (Exception ex)
        {
            var message = "Data Safe backup did not reach HQ: " + (ex.InnerException?.Message ?? ex.Message);
            // CancellationToken.None lets the failure be saved and logged even if the caller's
            // token has been cancelled.
            await _store.SaveSettingsAsync(new Dictionary<string, string?> { [LastOkKey] = bool.FalseString, [LastResultKey] = message }, CancellationToken.None);
            await _store.LogAsync("Warning", message, CancellationToken.None);
            return new DataSafeOutcome(false, message);
        }
        finally
        {
            // Both the plaintext and the encrypted file are removed. Any error while deleting is
            // ignored so that it cannot replace the run's outcome.
            try { File.Delete(bak); File.Delete(enc); } catch { }
        }
    }

    /// <summary>AES-256-CBC with a random IV written first; <see cref="DecryptAsync"/> reverses it.</summary>
    internal static async Task EncryptAsync(string source, string target, byte[] key, CancellationToken ct)
    {
        // The key length sets the AES size, and Aes.Create defaults to CBC with PKCS7 padding.
        using var aes = Aes.Create();
        aes.Key = key;
        aes.GenerateIV();
        await using var output = File.Create(target);
        // The 16-byte IV is written unencrypted at the start of the file, ahead of the ciphertext.
        await output.WriteAsync(aes.IV, ct);
        await using var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write);
        await using var input = File.OpenRead(source);
        // The using declarations are disposed in reverse order, so the CryptoStream writes its
        // final padded block before the output file closes.
        await input.CopyToAsync(crypto, ct);
    }

    internal static async Task DecryptAsync(string source, string target, byte[] key, CancellationToken ct)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        await using var input = File.OpenRead(source);
        var iv = new byte[16];
        // Reads the IV that EncryptAsync wrote at the start. The CryptoStream then decrypts only
        // the bytes after it.
        await input.ReadExactlyAsync(iv, ct);
        aes.IV = iv;
        await using var crypto = new CryptoStream(input, aes.CreateDecryptor(), CryptoStreamMode.Read);
        await using var output = File.Create(target);
        await crypto.CopyToAsync(output, ct);
    }
}
