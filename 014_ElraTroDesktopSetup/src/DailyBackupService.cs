using BranoRel.Domain.Entities;
using BranoRel.Persistence;
using BranoRel.Persistence.Context;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace ElraTro.Desktop.Setup;

/// <summary>Everything the daily-backup needs to do its job.</summary>
public sealed record DailyBackupOptions(string Folder, string? ExternalFolder, string AppVersion);
/// <summary>What the daily-backup produced -- the ZIP it wrote and what happened to the copy to the external folder.</summary>
public sealed record DailyBackupResult(bool Saved, bool InRotation, string Message, string? ZipPath, string ExternalMessage, bool ExternalCopied, DatabaseHealthReport Health);

/// <summary>
/// The daily backup of the ERP database: checks the database's health, takes a full backup into
/// the day-of-week slot (&lt;folder&gt;\&lt;database&gt;\&lt;day&gt;\&lt;database&gt;_&lt;day&gt;.zip, so a week of
/// backups rotates), and copies it to the pendrive / external folder when one is set. A damaged
/// database is still saved, but beside the rotation, so it never replaces a good day's backup.
/// One run at a time in the process.
/// </summary>
public static class DailyBackupService
{
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>The folder that holds backups saved outside the rotation.</summary>
    private const string OutsideRotation = "Not in rotation";

    public const string NothingToCopy = "There is no daily backup to copy yet.";

    public static bool IsRunning => Gate.CurrentCount == 0;

    /// <summary>Waits until a running backup, health check or copy has finished.</summary>
    public static async Task WaitIdleAsync()
    {
        await Gate.WaitAsync();
        Gate.Release();
    }

    public static async Task<DailyBackupResult> RunAsync(string connectionString, DailyBackupOptions options, IProgress<string>? progress = null)
    {
        if (!await Gate.WaitAsync(0))
            throw new InvalidOperationException("The daily backup is already running.");
        try
        {
            var health = await CheckCoreAsync(connectionString, progress);

            var database = DatabaseName(connectionString);
            var day = DateTime.Today.DayOfWeek;
            var folder = health.Healthy
                ? SlotFolder(options.Folder, database, day)
                : Path.Combine(options.Folder, DatabaseBackupService.Safe(database), OutsideRotation);
            Directory.CreateDirectory(folder);

            progress?.Report("Backing up the database...");
            var bak = await DatabaseBackupService.BackupAsync(connectionString, folder, keep: 0);

            progress?.Report("Compressing the backup...");
            var zip = health.Healthy
                ? Path.Combine(folder, ZipName(database, day))
                : Path.Combine(folder, Path.GetFileNameWithoutExtension(bak.FilePath) + ".zip");
            await WriteZipAsync(bak.FilePath, zip, database, day, options.AppVersion, health);

            if (!health.Healthy)
                return new DailyBackupResult(true, false,
                    $"Backup saved outside the daily rotation ({zip}) because the database needs attention: {health.Summary}",
                    zip, string.Empty, false, health);

            var message = $"{day}'s backup saved: {zip}";
            var (copied, externalMessage) = options.ExternalFolder is null
                ? (false, string.Empty)
                : CopyToExternal(zip, options.Folder, options.ExternalFolder);
            return new DailyBackupResult(true, true, message, zip, externalMessage, copied, health);
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>Copies the newest backup of the rotation to the external folder.</summary>
    public static async Task<(bool Copied, string Message)> CopyLatestToExternalAsync(string connectionString, string folder, string externalFolder)
    {
        await Gate.WaitAsync();
        try
        {
            var root = Path.Combine(folder, DatabaseBackupService.Safe(DatabaseName(connectionString)));
            var latest = Enum.GetValues<DayOfWeek>()
                .Select(d => new FileInfo(Path.Combine(root, d.ToString(), ZipName(DatabaseName(connectionString), d))))
                .Where(f => f.Exists)
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .FirstOrDefault();
            if (latest is null) return (false, NothingToCopy);
            return CopyToExternal(latest.FullName, folder, externalFolder);
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>Checks the database's health without backing it up.</summary>
    public static async Task<DatabaseHealthReport> CheckHealthAsync(string connectionString, IProgress<string>? progress = null)
    {
        await Gate.WaitAsync();
        try
        {
            return await CheckCoreAsync(connectionString, progress);
        }
        finally
        {
            Gate.Release();
        }
    }

    private static async Task<DatabaseHealthReport> CheckCoreAsync(string connectionString, IProgress<string>? progress)
    {
        var problems = new List<string>();
        var warnings = new List<string>();
        var passed = new List<string>();

        progress?.Report("Checking the database...");
        await using var sp = DatabaseProvisioner.BuildSeedServices(connectionString);
        using var scope = sp.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        if (!await db.Database.CanConnectAsync())
        {
            problems.Add("The database cannot be opened.");
            return new DatabaseHealthReport(false, problems, warnings, passed, DateTime.Now);
        }
        passed.Add("The database opens.");

        // The page-level check is SQL Server's own; PostgreSQL has none to run.
        if (!IsPostgreSql)
        {
            progress?.Report("Checking the database pages (DBCC CHECKDB)...");
            var database = DatabaseName(connectionString);
            await using var conn = new SqlConnection(connectionString);
            await conn.OpenAsync();
            await using var cmd = new SqlCommand($"DBCC CHECKDB ({DatabaseBackupService.Bracket(database)}) WITH NO_INFOMSGS, TABLERESULTS", conn) { CommandTimeout = 1800 };
            var errors = 0;
            try
            {
                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync()) errors++;
            }
            catch (SqlException ex)
            {
                problems.Add("The consistency check failed: " + ex.Message);
            }
            if (errors > 0) problems.Add($"The consistency check (DBCC CHECKDB) reported {errors} error(s).");
            else if (problems.Count == 0) passed.Add("The consistency check (DBCC CHECKDB) found no errors.");
        }

        progress?.Report("Counting companies and vouchers...");
        var companies = await db.Companies.CountAsync();
        if (companies == 0) warnings.Add("The database holds no company.");
        else passed.Add($"{companies} compan{(companies == 1 ? "y" : "ies")} with {await db.Vouchers.CountAsync()} voucher(s).");

        return new DatabaseHealthReport(problems.Count == 0, problems, warnings, passed, DateTime.Now);
    }

    /// <summary>The backup is zipped beside a small manifest (database, day, app version, SHA-256 of the .bak, or .dump on PostgreSQL); the .bak itself is removed.</summary>
    private static async Task WriteZipAsync(string bakFile, string zipFile, string database, DayOfWeek day, string appVersion, DatabaseHealthReport health)
    {
        string sha;
        await using (var bak = File.OpenRead(bakFile))
            sha = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(bak));
        var size = new FileInfo(bakFile).Length;

        // Written under a temporary name first, so a failed write keeps the slot's previous backup.
        var temp = zipFile + ".tmp";
        using (var zip = System.IO.Compression.ZipFile.Open(temp, System.IO.Compression.ZipArchiveMode.Create))
        {
            System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(zip, bakFile, Path.GetFileName(bakFile));
            var info = zip.CreateEntry("backup-info.json");
            await using var w = new StreamWriter(info.Open());
            await w.WriteAsync(System.Text.Json.JsonSerializer.Serialize(new
            {
                Database = database,
                Day = day.ToString(),
                TakenAt = DateTime.Now,
                AppVersion = appVersion,
                BackupFile = Path.GetFileName(bakFile),
                BackupBytes = size,
                BackupSha256 = sha,
                Health = health.Summary
            }));
        }
        File.Move(temp, zipFile, overwrite: true);
        File.Delete(bakFile);
    }

    /// <summary>Copies a backup to the same place under the external folder and checks the copy's size.</summary>
    private static (bool Copied, string Message) CopyToExternal(string zip, string folder, string externalFolder)
    {
        try
        {
            if (!Directory.Exists(Path.GetPathRoot(Path.GetFullPath(externalFolder))))
                return (false, "The pendrive / external drive is not connected; the copy is made when it is back.");
            var target = Path.Combine(externalFolder, Path.GetRelativePath(folder, zip));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(zip, target, overwrite: true);
            if (new FileInfo(target).Length != new FileInfo(zip).Length)
                return (false, "The copy on the external drive is incomplete; it is tried again.");
            return (true, "Copied to the external drive: " + target);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (false, "External copy not made: " + ex.Message);
        }
    }

    private static string SlotFolder(string folder, string database, DayOfWeek day) =>
        Path.Combine(folder, DatabaseBackupService.Safe(database), day.ToString());

    private static string ZipName(string database, DayOfWeek day) =>
        $"{DatabaseBackupService.Safe(database)}_{day}.zip";

    private static string DatabaseName(string connectionString)
    {
        if (IsPostgreSql) return new Npgsql.NpgsqlConnectionStringBuilder(connectionString).Database ?? "ElraTro";
        var catalog = new SqlConnectionStringBuilder(connectionString).InitialCatalog;
        return string.IsNullOrWhiteSpace(catalog) ? "ElraTro" : catalog;
    }

    /// <summary>The server's Database:Provider setting, as the environment variable Database__Provider.</summary>
    private static bool IsPostgreSql =>
        string.Equals(Environment.GetEnvironmentVariable("Database__Provider"), "PostgreSQL", StringComparison.OrdinalIgnoreCase);
}
