/*
 * Recovers a branch's ERP data into a freshly created database and leaves the database in use
 * untouched. CheckAsync gathers HQ's recovery summary and a view of the local database.
 * RebuildAsync fills the new database from HQ's masters and vouchers plus this PC's unsent
 * vouchers; RestoreFromDataSafeAsync instead downloads, decrypts and restores an encrypted backup.
 * Both end in FinishAsync, which writes a report and stores the stage, the new database name and
 * the company id in the settings store. SwitchAsync needs that stored name, UndoSwitchAsync needs
 * the previous name SwitchAsync stores, and each database operation branches on
 * ErpDatabase.IsPostgreSql.
 */
using System.Text;
using BranoRel.Application.Features.BranchSync;
using BranoRel.Application.Features.BranchSync.DataSafe;
using BranoRel.Application.Features.BranchSync.Services;
using BranoRel.Application.Features.MasterDistribution.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Infrastructure.Identity;
using BranoRel.Persistence.Seed;
using ElraTro.Desktop.Core.Settings;
using ElraTro.Desktop.Setup;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace ElraTro.Desktop.SyncCenter.Services;

/// <summary>
/// Rebuilds a branch whose ERP database is lost or damaged, with HQ's authorisation: into a NEW
/// database next to the current one (from HQ's copy of the branch's masters and vouchers, or from
/// a Data Safe backup), which ElraTro is then switched to - and back, if need be. The current
/// database is never changed by a rebuild. Progress is kept in the Sync Center settings
/// (Recovery.*), so it survives a restart.
/// </summary>
public sealed class BranchRecoveryService
{
    /// <summary>
    /// Keys for the recovery's progress between calls and restarts: the stage becomes Rebuilt in
    /// FinishAsync, Switched in SwitchAsync and Rebuilt again on undo, and DiscardAsync clears it.
    /// </summary>
    private const string StageKey = "Recovery.Stage";
    private const string SummaryKey = "Recovery.Summary";
    private const string TempDbKey = "Recovery.TempDb";
    /// <summary>
    /// Set only by SwitchAsync and cleared by UndoSwitchAsync; DiscardAsync leaves this key and
    /// ReportKey as they are.
    /// </summary>
    private const string PreDbKey = "Recovery.PreDb";
    private const string ReportKey = "Recovery.ReportPath";
    private const string NewCompanyKey = "Recovery.NewCompanyId";

    /// <summary>
    /// _store holds the settings and the log; _erp is the database in use, and every new database
    /// name and connection string is derived from its connection string.
    /// </summary>
    private readonly SyncCenterDatabase _store;
    private readonly ErpDatabase _erp;

    public BranchRecoveryService(SyncCenterDatabase store, ErpDatabase erp)
    {
        _store = store;
        _erp = erp;
    }

    /// <summary>
    /// A new client per operation, built from the stored credentials, with a 5-minute timeout for
    /// short calls; rebuild and restore pass 30. Callers dispose it.
    /// </summary>
    private HqClient Hq(SyncCenterSettings s, int minutes = 5)
        => new(s.HqUrl, s.HqCompanyId, s.CredentialId, s.UnprotectSecret(), TimeSpan.FromMinutes(minutes));

    /// <summary>What HQ can restore, and what this PC's database holds now.</summary>
    public async Task<RecoveryCheck> CheckAsync(SyncCenterSettings settings, CancellationToken ct = default)
    {
        using var hq = Hq(settings);
        var summary = await hq.GetRecoverySummaryAsync(settings.BranchId, ct);
        // Just the server part of the current connection: Host on PostgreSQL (empty when unset),
        // DataSource on SQL Server.
        var server = ErpDatabase.IsPostgreSql
            ? new NpgsqlConnectionStringBuilder(_erp.ConnectionString).Host ?? string.Empty
            : new SqlConnectionStringBuilder(_erp.ConnectionString).DataSource;
        var local = await ReadLocalAsync(settings, ct);
        // A non-null message marks an expired authorisation; HQ's summary is still returned with
        // it.
        var block = summary.ExpiresAtUtc < DateTimeOffset.UtcNow
            ? "HQ's authorisation for this recovery has expired - ask HQ to authorise it again."
            : null;
        return new RecoveryCheck(summary, server, Catalog(), local, block);
    }

    /// <summary>
    /// Never throws for a bad database, so HQ's side can still be reported: an unreachable one
    /// reads as (false, false), and an exception as reachable but unreadable, with the inner
    /// message when there is one.
    /// </summary>
    private async Task<LocalDatabaseState> ReadLocalAsync(SyncCenterSettings settings, CancellationToken ct)
    {
        try
        {
            await using var db = _erp.Open();
            if (!await db.Database.CanConnectAsync(ct))
                return new LocalDatabaseState(false, false, null, null, null, null, null, 0, 0);
            // Guid.Empty in the settings means no known company: then no company, identity or
            // counts are read, and both counts stay 0.
            var companyId = settings.LocalCompanyId == Guid.Empty ? (Guid?)null : settings.LocalCompanyId;
            var company = companyId is null ? null : await db.Companies.AsNoTracking().FirstOrDefaultAsync(c => c.Id == companyId, ct);
            var identity = companyId is null ? null : await db.BranchSyncIdentities.AsNoTracking().FirstOrDefaultAsync(i => i.CompanyId == companyId, ct);
            var vouchers = companyId is null ? 0 : await db.Vouchers.AsNoTracking().CountAsync(v => v.CompanyId == companyId, ct);
            // Counts distinct vouchers, not events, whose outbox events are not yet Acknowledged,
            // so three pending events for one voucher count once.
            var unsent = companyId is null ? 0 : await db.SyncOutboxEvents.AsNoTracking()
                .Where(e => e.CompanyId == companyId && e.EntityType == "Voucher" && e.Status != BranoRel.Domain.Enums.SyncEventStatus.Acknowledged)
                .Select(e => e.EntityId).Distinct().CountAsync(ct);
            return new LocalDatabaseState(true, true, null, company?.Id, company?.Name, identity?.BranchId, identity?.BranchCode, vouchers, unsent);
        }
        catch (Exception ex)
        {
            return new LocalDatabaseState(true, false, "the database cannot be read: " + (ex.InnerException?.Message ?? ex.Message),
                null, null, null, null, 0, 0);
        }
    }

    /// <summary>
    /// Builds the branch into a new database from HQ's copy: masters first, then every voucher HQ
    /// holds, then the vouchers this PC never sent. Checked against HQ's totals afterwards.
    /// </summary>
    public async Task<RecoveryOutcome> RebuildAsync(SyncCenterSettings settings, RecoveryCheck check, string reason,
        IProgress<string> progress, CancellationToken ct = default)
    {
        using var hq = Hq(settings, 30);
        var temp = TempName();
        var target = new ErpDatabase(WithCatalog(temp));
        progress.Report($"Creating the new database {temp}...");
        // The new database gets its schema before anything is written into it.
        await target.EnsureMigratedAsync(ct);

        var warnings = new List<string>();
        var notRecovered = new List<string>();
        Guid companyId;
        string companyName;
        await using (var db = target.Open())
        {
            // Seeding runs first, so the company and branch identity are added on top of the
            // seeded base data.
            await DbInitializer.SeedAsync(db, new BcryptPasswordHasher(), ct);
            await DbInitializer.EnsureDesktopOwnerFirstPasswordAsync(db, new BcryptPasswordHasher(), ct);
            var first = check.Hq.FirstVoucherDate ?? DateOnly.FromDateTime(DateTime.Today);
            // Financial years start on 1 April: a first voucher from April on starts that year,
            // one in January to March the year before, so a first voucher in February gives 1
            // April of the previous year. The same rule on today gives the current year's start,
            // and without a first voucher from HQ both use today.
            var yearStart = new DateOnly(first.Month >= 4 ? first.Year : first.Year - 1, 4, 1);
            var today = DateOnly.FromDateTime(DateTime.Today);
            var company = new Company(check.Local.CompanyName ?? check.Hq.BranchName, yearStart,
                new DateOnly(today.Month >= 4 ? today.Year : today.Year - 1, 4, 1));
            db.Companies.Add(company);
            // The settings win over HQ's summary for branch code and name; the identity ties the
            // new company to the same branch id, HQ company, URL and credential.
            db.BranchSyncIdentities.Add(BranchSyncIdentity.Create(company.Id, settings.BranchId, settings.BranchCode ?? check.Hq.BranchCode,
                settings.BranchName ?? check.Hq.BranchName, settings.HqCompanyId, settings.HqUrl ?? string.Empty, settings.CredentialId));
            await db.SaveChangesAsync(ct);
            companyId = company.Id;
            companyName = company.Name;
        }

        progress.Report("Taking the masters from HQ...");
        // Each master package is imported on its own context opened with OpenWithoutOutbox; a
        // package that deserialises to null is skipped, and importer warnings go into the report.
        foreach (var json in await hq.GetRecoveryMastersAsync(settings.BranchId, ct))
        {
            var package = SyncJson.Deserialize<MasterPackagePayload>(json);
            if (package is null) continue;
            await using var db = target.OpenWithoutOutbox();
            var result = await new MasterPackageImporter(db, companyId).ImportAsync(package, ct);
            warnings.AddRange(result.Warnings);
        }

        // fromHq counts applied vouchers, and deleted counts those HQ marks Deleted, which are
        // skipped rather than applied; after is the sequence cursor for paging.
        int fromHq = 0, deleted = 0;
        long after = 0;
        while (true)
        {
            // Pages of 200 after the last sequence seen; page.LastSequence becomes the next
            // cursor, and the loop ends only when HQ reports no more.
            var page = await hq.GetRecoveryVouchersAsync(settings.BranchId, after, 200, Environment.MachineName, ct);
            foreach (var item in page.Items)
            {
                progress.Report($"Taking vouchers from HQ... {fromHq + deleted}");
                if (string.Equals(item.HqStatus, "Deleted", StringComparison.OrdinalIgnoreCase)) { deleted++; continue; }
                // A failed voucher does not stop the rebuild: ApplyAsync returns its error, which
                // is recorded under the first 8 characters of the voucher id.
                if (await ApplyAsync(target, companyId, settings, item.PayloadJson, item.VoucherId, outbox: false, ct) is { } error)
                    notRecovered.Add($"{item.VoucherId.ToString()[..8]}: {error}");
                else fromHq++;
            }
            after = page.LastSequence;
            if (!page.HasMore) break;
        }

        // What this PC never sent is copied across and stays queued for HQ.
        var fromThisPc = 0;
        // Runs only when the old database was readable and had a company. Its unacknowledged
        // vouchers are rebuilt into payloads and applied with outbox: true, so the new database
        // queues them for HQ again.
        if (check.Local is { Readable: true, CompanyId: { } oldCompany })
        {
            progress.Report("Copying the vouchers this PC had not sent yet...");
            await using var old = _erp.Open();
            var unsent = await old.SyncOutboxEvents.AsNoTracking()
                .Where(e => e.CompanyId == oldCompany && e.EntityType == "Voucher" && e.Status != BranoRel.Domain.Enums.SyncEventStatus.Acknowledged)
                .Select(e => e.EntityId).Distinct().ToListAsync(ct);
            foreach (var (id, payload) in await SyncVoucherPayloadBuilder.BuildManyAsync(old, oldCompany, unsent, ct))
            {
                if (await ApplyAsync(target, companyId, settings, SyncJson.Serialize(payload), id, outbox: true, ct) is { } error)
                    notRecovered.Add($"{payload.VoucherNumber}: {error}");
                else fromThisPc++;
            }
        }

        progress.Report("Checking the new database...");
        var checks = new List<string>();
        int vouchers;
        // More vouchers than were applied are accepted; fewer means some are missing.
        await using (var db = target.Open())
            vouchers = await db.Vouchers.AsNoTracking().CountAsync(v => v.CompanyId == companyId, ct);
        // The rebuild passes only when no voucher failed and the count reaches fromHq +
        // fromThisPc.
        var ok = notRecovered.Count == 0 && vouchers >= fromHq + fromThisPc;
        checks.Add($"Vouchers in the new database: {vouchers} (expected {fromHq + fromThisPc}) - {(vouchers >= fromHq + fromThisPc ? "OK" : "MISSING")}");
        checks.Add($"HQ restorable vouchers: {check.Hq.RecoverableVouchers}, rebuilt from HQ: {fromHq} - {(fromHq + deleted >= check.Hq.RecoverableVouchers ? "OK" : "SHORT")}");
        // HQ's applied plus deleted must also reach its recoverable count: 480 applied and 20
        // deleted against 500 passes, while 470 and 20 fails.
        ok &= fromHq + deleted >= check.Hq.RecoverableVouchers;

        return await FinishAsync(settings, hq, check, reason, temp, companyId, companyName, ok, fromHq, fromThisPc, deleted,
            notRecovered, checks, warnings, ct);
    }

    /// <summary>HQ's Data Safe backups of this branch, newest first.</summary>
    public async Task<List<DataSafeBackupDto>> ListDataSafeBackupsAsync(SyncCenterSettings settings, CancellationToken ct = default)
    {
        using var hq = Hq(settings);
        // A null list from HQ reads as empty; only backups with status Ready are offered.
        return (await hq.GetDataSafeRestoreListAsync(settings.BranchId, ct) ?? [])
            .Where(b => b.Status == "Ready").OrderByDescending(b => b.TakenAtUtc).ToList();
    }

    /// <summary>Restores one Data Safe backup into a new database and checks it.</summary>
    public async Task<RecoveryOutcome> RestoreFromDataSafeAsync(SyncCenterSettings settings, RecoveryCheck check, DataSafeBackupDto backup,
        string reason, IProgress<string> progress, CancellationToken ct = default)
    {
        using var hq = Hq(settings, 30);
        // Both the downloaded and the decrypted file are named by backup id in a shared
        // application-data folder; the finally block deletes them whether or not the restore
        // succeeds.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BranoRel", "DataSafe");
        Directory.CreateDirectory(folder);
        var enc = Path.Combine(folder, backup.Id + ".enc");
        var bak = Path.Combine(folder, backup.Id + ".bak");
        var temp = TempName();
        try
        {
            // The key is fetched first, so a branch without one fails before anything is
            // downloaded.
            var key = await hq.GetDataSafeKeyAsync(settings.BranchId, ct) ?? throw new InvalidOperationException("HQ gave no Data Safe key.");
            await using (var file = File.Create(enc))
            {
                // Each part is requested at the file's current length as offset, so the download
                // continues where the last part ended. An empty or null part raises an error
                // instead of looping. The percentage is length × 100 / size, with size floored at
                // 1 so a zero size cannot divide by zero.
                while (file.Length < backup.SizeBytes)
                {
                    progress.Report($"Downloading the backup... {file.Length * 100 / Math.Max(1, backup.SizeBytes)}%");
                    var part = await hq.ReadDataSafePartAsync(settings.BranchId, backup.Id, file.Length, Environment.MachineName, ct);
                    if (part is not { Length: > 0 }) throw new InvalidOperationException("HQ stopped sending the backup.");
                    await file.WriteAsync(part, ct);
                }
            }

            progress.Report("Decrypting...");
            await DataSafeService.DecryptAsync(enc, bak, Convert.FromBase64String(key.KeyBase64), ct);

            progress.Report($"Restoring into {temp}...");
            // On PostgreSQL: a new database, and pg_restore of the dump into it (objects owned by this login).
            if (ErpDatabase.IsPostgreSql)
            {
                // The maintenance database postgres is used to create the new one, with double
                // quotes in its name doubled; pg_restore --no-owner then loads the dump into it.
                await using (var pg = new NpgsqlConnection(WithCatalog("postgres")))
                {
                    await pg.OpenAsync(ct);
                    await using var create = new NpgsqlCommand($"CREATE DATABASE \"{temp.Replace("\"", "\"\"")}\"", pg);
                    await create.ExecuteNonQueryAsync(ct);
                }
                await DatabaseBackupService.RunPgToolAsync("pg_restore", new NpgsqlConnectionStringBuilder(_erp.ConnectionString), ["--no-owner", "-d", temp, bak], ct);
            }
            else
            await using (var conn = new SqlConnection(WithCatalog("master")))
            {
                await conn.OpenAsync(ct);
                var moves = new StringBuilder();
                await using (var list = conn.CreateCommand())
                {
                    // FILELISTONLY lists the backup's files: column 0 is the logical name and
                    // column 2 the type, L for a log. Each file gets a MOVE to temp_0.mdf,
                    // temp_1.ldf and so on beside the backup, so the restore does not use the
                    // paths recorded in the backup.
                    list.CommandText = "RESTORE FILELISTONLY FROM DISK = @path";
                    list.Parameters.AddWithValue("@path", bak);
                    await using var r = await list.ExecuteReaderAsync(ct);
                    var dataDir = Path.GetDirectoryName(bak)!;
                    var i = 0;
                    while (await r.ReadAsync(ct))
                    {
                        var logical = r.GetString(0);
                        var ext = r.GetString(2) == "L" ? ".ldf" : ".mdf";
                        moves.Append($", MOVE N'{logical.Replace("'", "''")}' TO N'{Path.Combine(dataDir, temp + "_" + i++ + ext).Replace("'", "''")}'");
                    }
                }
                await using var restore = conn.CreateCommand();
                // 0 lets a long restore run without a command timeout.
                restore.CommandTimeout = 0;
                restore.CommandText = $"RESTORE DATABASE [{temp.Replace("]", "]]")}] FROM DISK = @path WITH RECOVERY{moves}";
                restore.Parameters.AddWithValue("@path", bak);
                await restore.ExecuteNonQueryAsync(ct);
            }

            progress.Report("Checking the restored database...");
            var target = new ErpDatabase(WithCatalog(temp));
            // EnsureMigratedAsync runs on the restored database before it is queried.
            await target.EnsureMigratedAsync(ct);
            Guid companyId;
            string companyName;
            int vouchers;
            await using (var db = target.Open())
            {
                // Takes the company tied to this branch's identity; with no identity, the first
                // company found is taken, and a backup without any company fails the restore.
                var identity = await db.BranchSyncIdentities.AsNoTracking().FirstOrDefaultAsync(i => i.BranchId == settings.BranchId, ct);
                var company = await db.Companies.AsNoTracking().FirstOrDefaultAsync(c => identity == null || c.Id == identity.CompanyId, ct)
                    ?? throw new InvalidOperationException("The backup holds no company.");
                companyId = company.Id;
                companyName = company.Name;
                vouchers = await db.Vouchers.AsNoTracking().CountAsync(v => v.CompanyId == companyId, ct);
            }

            // Passes when the restored count reaches the count the backup recorded; the restored
            // vouchers are reported as fromHq, with zero from this PC and zero deleted.
            var checks = new List<string> { $"Vouchers in the restored database: {vouchers} (the backup recorded {backup.Vouchers}) - {(vouchers >= backup.Vouchers ? "OK" : "MISSING")}" };
            return await FinishAsync(settings, hq, check, reason, temp, companyId, companyName, vouchers >= backup.Vouchers, vouchers, 0, 0,
                [], checks, [], ct);
        }
        finally
        {
            // An error while deleting is swallowed, so it cannot replace the restore's own
            // exception.
            try { File.Delete(enc); File.Delete(bak); } catch { }
        }
    }

    /// <summary>Points ElraTro (and Sync Center) at the recovered database; the earlier one is kept.</summary>
    public async Task<string> SwitchAsync(SyncCenterSettings settings, CancellationToken ct = default)
    {
        // Needs the database recorded by FinishAsync. The current catalog is kept as PreDb, and
        // LocalCompanyId becomes the recovered company's id, falling back to the current setting.
        var s = await _store.GetSettingsAsync(ct);
        var temp = s.GetValueOrDefault(TempDbKey) ?? throw new InvalidOperationException("There is no recovered database to switch to.");
        var previous = Catalog();
        SetErpDatabase(temp);
        await _store.SaveSettingsAsync(new Dictionary<string, string?>
        {
            [StageKey] = nameof(RecoveryStageKind.Switched),
            [PreDbKey] = previous,
            ["LocalCompanyId"] = s.GetValueOrDefault(NewCompanyKey) ?? settings.LocalCompanyId.ToString()
        }, ct);
        await _store.LogAsync("Warning", $"Recovery: ElraTro switched to {temp}; the earlier database {previous} is kept.", ct);
        return $"ElraTro now uses the recovered database {temp}. The earlier database is kept as {previous}.";
    }

    /// <summary>Goes back to the database in use before the switch.</summary>
    public async Task<string> UndoSwitchAsync(CancellationToken ct = default)
    {
        // Reverts to the catalog SwitchAsync saved and sets the stage back to Rebuilt, so the
        // recovered database can be switched to again.
        var s = await _store.GetSettingsAsync(ct);
        var previous = s.GetValueOrDefault(PreDbKey) ?? throw new InvalidOperationException("The earlier database is not known.");
        SetErpDatabase(previous);
        await _store.SaveSettingsAsync(new Dictionary<string, string?> { [StageKey] = nameof(RecoveryStageKind.Rebuilt), [PreDbKey] = null }, ct);
        await _store.LogAsync("Warning", $"Recovery: ElraTro switched back to {previous}.", ct);
        return $"ElraTro uses {previous} again.";
    }

    /// <summary>Drops the recovered database that was not switched to.</summary>
    public async Task<string> DiscardAsync(SyncCenterSettings settings, CancellationToken ct = default)
    {
        // With no recorded database nothing is dropped, but the recovery entries are still
        // cleared.
        var s = await _store.GetSettingsAsync(ct);
        var temp = s.GetValueOrDefault(TempDbKey);
        if (!string.IsNullOrEmpty(temp) && ErpDatabase.IsPostgreSql)
        {
            await using var pg = new NpgsqlConnection(WithCatalog("postgres"));
            await pg.OpenAsync(ct);
            // WITH (FORCE) ends other sessions on the database so the drop can go ahead; IF EXISTS
            // makes a missing one a no-op.
            await using var drop = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{temp.Replace("\"", "\"\"")}\" WITH (FORCE)", pg);
            await drop.ExecuteNonQueryAsync(ct);
        }
        else if (!string.IsNullOrEmpty(temp))
        {
            await using var conn = new SqlConnection(WithCatalog("master"));
            await conn.OpenAsync(ct);
            await using var cmd = conn.CreateCommand();
            var name = temp.Replace("]", "]]");
            // DB_ID makes a missing database a no-op; SINGLE_USER WITH ROLLBACK IMMEDIATE rolls
            // back other sessions so DROP is not blocked.
            cmd.CommandText = $"IF DB_ID(@name) IS NOT NULL BEGIN ALTER DATABASE [{name}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE; DROP DATABASE [{name}]; END";
            cmd.Parameters.AddWithValue("@name", temp);
            await cmd.ExecuteNonQueryAsync(ct);
        }
        await _store.SaveSettingsAsync(new Dictionary<string, string?>
        {
            [StageKey] = null, [SummaryKey] = null, [TempDbKey] = null, [NewCompanyKey] = null
        }, ct);
        await _store.LogAsync("Info", $"Recovery: the recovered database {temp} was discarded for branch {settings.BranchCode}.", ct);
        return "The recovered database was discarded. Your current database was not changed.";
    }

    // -- helpers ---------------------------------------------------------------------------------

    private async Task<RecoveryOutcome> FinishAsync(SyncCenterSettings settings, HqClient hq, RecoveryCheck check, string reason, string temp,
        Guid companyId, string companyName, bool ok, int fromHq, int fromThisPc, int deleted, List<string> notRecovered,
        List<string> checks, List<string> warnings, CancellationToken ct)
    {
        // The report lists the counts, then the checks, the vouchers not recovered and the import
        // warnings, one per line.
        var text = new StringBuilder()
            .AppendLine($"Branch recovery of {settings.BranchCode} into {temp} on {DateTime.Now:dd-MM-yyyy HH:mm}")
            .AppendLine($"Reason: {reason}")
            .AppendLine($"From HQ: {fromHq}; from this PC: {fromThisPc}; deleted at branch: {deleted}; not recovered: {notRecovered.Count}")
            .AppendLine(string.Join(Environment.NewLine, checks.Concat(notRecovered.Select(n => "Not recovered: " + n)).Concat(warnings)))
            .ToString();
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BranoRel", "Recovery");
        string report;
        // Written under common application data, or, if that fails, to the temp folder; a failure
        // there too propagates.
        try { Directory.CreateDirectory(folder); report = Path.Combine(folder, $"recovery-{temp}.txt"); await File.WriteAllTextAsync(report, text, ct); }
        catch { report = Path.Combine(Path.GetTempPath(), $"recovery-{temp}.txt"); await File.WriteAllTextAsync(report, text, ct); }

        // The summary is Validated or Failed, and both leave the stage at Rebuilt.
        await _store.SaveSettingsAsync(new Dictionary<string, string?>
        {
            [StageKey] = nameof(RecoveryStageKind.Rebuilt),
            [SummaryKey] = ok ? nameof(RecoveryStageKind.Validated) : "Failed",
            [TempDbKey] = temp,
            [ReportKey] = report,
            [NewCompanyKey] = companyId.ToString()
        }, ct);
        await _store.LogAsync(ok ? "Info" : "Warning", $"Recovery into {temp}: {(ok ? "passed its checks" : "did NOT pass its checks")}. Report: {report}", ct);
        // Telling HQ is best effort: any error except cancellation becomes a warning in the
        // outcome, but not in the report, which is already written.
        try { await hq.ReportRecoveryAsync(settings.BranchId, check.Hq.AuthorizationId, ok, fromHq + fromThisPc, notRecovered.Count, reason, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException) { warnings.Add("HQ was not told about this recovery: " + ex.Message); }

        return new RecoveryOutcome(ok, temp, companyId, companyName, fromHq, fromThisPc, deleted, notRecovered, checks, warnings, report);
    }

    /// <summary>
    /// Returns null on success, or the error message (the inner one when present); it throws only
    /// on cancellation. outbox selects Open, which queues the voucher for HQ, or OpenWithoutOutbox
    /// for vouchers HQ already has.
    /// </summary>
    private static async Task<string?> ApplyAsync(ErpDatabase target, Guid companyId, SyncCenterSettings settings, string json, Guid voucherId,
        bool outbox, CancellationToken ct)
    {
        try
        {
            var payload = SyncJson.Deserialize<SyncVoucherPayload>(json) ?? throw new SyncApplyException("empty voucher");
            await using var db = outbox ? target.Open() : target.OpenWithoutOutbox();
            await new SyncVoucherApplier(db, companyId, true).ApplyPayloadAsync(
                settings.BranchId, settings.BranchCode ?? string.Empty, payload, payload.IsDeleted, voucherId, ct);
            return null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return ex.InnerException?.Message ?? ex.Message;
        }
    }

    /// <summary>
    /// The current name, _Recovered_ and the local minute, e.g. a database Shop becomes
    /// Shop_Recovered_ followed by yyyyMMddHHmm.
    /// </summary>
    private string TempName()
        => $"{Catalog()}_Recovered_{DateTime.Now:yyyyMMddHHmm}";

    /// <summary>The ERP connection's database; on PostgreSQL through the Npgsql builder.</summary>
    private string Catalog()
        => (ErpDatabase.IsPostgreSql
            ? new NpgsqlConnectionStringBuilder(_erp.ConnectionString).Database
            : new SqlConnectionStringBuilder(_erp.ConnectionString).InitialCatalog) ?? string.Empty;

    /// <summary>
    /// The same connection string with only the database changed: to master or postgres for
    /// creating and dropping, or to the new database.
    /// </summary>
    private string WithCatalog(string catalog)
        => ErpDatabase.IsPostgreSql
            ? new NpgsqlConnectionStringBuilder(_erp.ConnectionString) { Database = catalog }.ConnectionString
            : new SqlConnectionStringBuilder(_erp.ConnectionString) { InitialCatalog = catalog }.ConnectionString;

    /// <summary>ElraTro keeps its database in the machine's local settings; Sync Center follows it there.</summary>
    private void SetErpDatabase(string catalog)
    {
        // Writes both ConnectionString and DatabaseName to the machine's local settings; this
        // instance's _erp keeps its old connection string.
        var store = new LocalSettingsStore();
        store.Set("ConnectionString", WithCatalog(catalog));
        store.Set("DatabaseName", catalog);
    }
}
