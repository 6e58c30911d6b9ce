using System.Diagnostics;
using Microsoft.Data.SqlClient;
using Npgsql;

namespace ElraTro.Desktop.Setup;

/// <summary>
/// ElraTro's own backup utility. Takes a full backup of the ERP database to the SQL Server instance's
/// default backup folder, using the <b>connection's own credentials</b>.
/// </summary>
public static class DatabaseBackupService
{
    /// <summary>The ERP database's default <b>connection string</b>.</summary>
    public const string DefaultConnectionString =
        "Server=localhost\\SQLEXPRESS;Database=ElraTro;Trusted_Connection=True;TrustServerCertificate=True;MultipleActiveResultSets=True;";

    /// <summary>
    /// Takes a full backup and returns where it was written.
    /// </summary>
    /// <param name="targetFolder">
    /// Where to write. Blank → the instance's configured backup folder.
    /// </param>
    /// <param name="keep">Keeps the newest <paramref name="keep"/> backups of this database and removes the rest.</param>
    public static async Task<DatabaseBackupResult> BackupAsync(
        string connectionString, string? targetFolder = null, int keep = 15, CancellationToken ct = default)
    {
        if (IsPostgreSql) return await PgDumpAsync(connectionString, targetFolder, keep, ct);

        // Connect to master rather than the database itself.
        var b = new SqlConnectionStringBuilder(string.IsNullOrWhiteSpace(connectionString) ? DefaultConnectionString : connectionString);
        // An empty or whitespace connection string falls back to DefaultConnectionString, so the
        // database name comes from that default.
        var database = b.InitialCatalog;
        if (string.IsNullOrWhiteSpace(database)) throw new InvalidOperationException("The connection has no database name, so there is nothing to back up.");
        // BACKUP DATABASE runs from master, so the target database is never held open by this
        // connection.
        b.InitialCatalog = "master";
        b.ConnectTimeout = 10;

        await using var conn = new SqlConnection(b.ConnectionString);
        await conn.OpenAsync(ct);

        // Where — the instance's own notion, unless a folder was given.
        var folder = targetFolder;
        if (string.IsNullOrWhiteSpace(folder))
        {
            await using var q = new SqlCommand(
                "SELECT CAST(SERVERPROPERTY('InstanceDefaultBackupPath') AS nvarchar(4000))", conn);
            // Anything that is not a string, DBNull included, becomes null here and is caught by
            // the check below.
            folder = await q.ExecuteScalarAsync(ct) as string;
        }
        if (string.IsNullOrWhiteSpace(folder))
            throw new InvalidOperationException(
                "SQL Server did not report a backup folder. Set one in SQL Server Configuration and try again.");

        // Local time to the second, so two backups started in the same second share a name and
        // INIT overwrites the first.
        var file = Path.Combine(folder, $"{Safe(database)}_{DateTime.Now:yyyyMMdd_HHmmss}.bak");

        // COPY_ONLY: an extra backup that must not disturb the differential/log chain anyone else runs.
        // CHECKSUM: page checksums are verified while the backup is written.
        var sql = $"BACKUP DATABASE {Bracket(database)} TO DISK = @file " +
                  $"WITH COPY_ONLY, INIT, CHECKSUM, NAME = @name";

        // The command timeout is in seconds, so 900 allows fifteen minutes before the client gives
        // up.
        await using (var cmd = new SqlCommand(sql, conn) { CommandTimeout = 900 }) // large databases take a while
        {
            cmd.Parameters.AddWithValue("@file", file);
            cmd.Parameters.AddWithValue("@name", $"ElraTro backup {DateTime.Now:dd-MMM-yyyy HH:mm}");
            await cmd.ExecuteNonQueryAsync(ct);
        }

        // Pruning runs only after the backup succeeded, so a failed backup never removes older
        // copies.
        TryPrune(folder, database, keep);

        return new DatabaseBackupResult(file, database, DateTime.Now);
    }

    /// <summary>
    /// The PostgreSQL form: pg_dump's custom format (-Fc) with the connection's own credentials. A blank
    /// connection is the server's own (ConnectionStrings:DefaultConnection); a blank folder is the user's
    /// ElraTro\Backups folder. Same naming and pruning, on the .dump files.
    /// </summary>
    private static async Task<DatabaseBackupResult> PgDumpAsync(string connectionString, string? targetFolder, int keep, CancellationToken ct)
    {
        var b = new NpgsqlConnectionStringBuilder(string.IsNullOrWhiteSpace(connectionString)
            ? Environment.GetEnvironmentVariable("ConnectionStrings__DefaultConnection") : connectionString);
        var database = b.Database;
        if (string.IsNullOrWhiteSpace(database)) throw new InvalidOperationException("The connection has no database name, so there is nothing to back up.");
        var folder = string.IsNullOrWhiteSpace(targetFolder)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElraTro", "Backups")
            : targetFolder;
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, $"{Safe(database)}_{DateTime.Now:yyyyMMdd_HHmmss}.dump");
        await RunPgToolAsync("pg_dump", b, ["-Fc", "-f", file, database], ct);
        TryPrune(folder, database, keep, ".dump");
        return new DatabaseBackupResult(file, database, DateTime.Now);
    }

    /// <summary>
    /// Runs a PostgreSQL client tool (pg_dump, pg_restore) on the PATH or in /usr/lib/postgresql/&lt;v&gt;/bin
    /// against the connection's host, port and login; the password goes through PGPASSWORD.
    /// </summary>
    public static async Task RunPgToolAsync(string tool, NpgsqlConnectionStringBuilder b, IEnumerable<string> args, CancellationToken ct)
    {
        var bin = Directory.Exists("/usr/lib/postgresql")
            ? Directory.GetDirectories("/usr/lib/postgresql").Select(d => Path.Combine(d, "bin", tool)).Where(File.Exists)
                .OrderByDescending(f => int.TryParse(Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(f))), out var v) ? v : 0).FirstOrDefault()
            : null;
        var start = new ProcessStartInfo(bin ?? tool) { RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in new[] { "-h", b.Host ?? "localhost", "-p", b.Port.ToString(), "-U", b.Username ?? Environment.UserName, "-w" }.Concat(args))
            start.ArgumentList.Add(a);
        if (!string.IsNullOrEmpty(b.Password)) start.Environment["PGPASSWORD"] = b.Password;
        using var process = Process.Start(start) ?? throw new InvalidOperationException(tool + " did not start.");
        var error = await process.StandardError.ReadToEndAsync(ct);
        await process.WaitForExitAsync(ct);
        if (process.ExitCode != 0) throw new InvalidOperationException($"{tool} failed: {error.Trim()}");
    }

    /// <summary>The server's Database:Provider setting, as the environment variable Database__Provider.</summary>
    public static bool IsPostgreSql =>
        string.Equals(Environment.GetEnvironmentVariable("Database__Provider"), "PostgreSQL", StringComparison.OrdinalIgnoreCase);

    /// <summary>Bracket-quoted identifier, so a database called "My DB" backs up too.</summary>
    internal static string Bracket(string name) => "[" + name.Replace("]", "]]") + "]";

    /// <summary>A leaf-name-safe rendering of the database name (a "/" or "\" in it would break the path).</summary>
    internal static string Safe(string name) =>
        string.Concat(name.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_'));

    /// <summary>
    /// Keeps the newest N backups of this database. Never lets housekeeping fail the backup itself —
    /// the .bak is already on disk by the time this runs.
    /// </summary>
    private static void TryPrune(string folder, string database, int keep, string extension = ".bak")
    {
        try
        {
            // Zero or a negative keep turns pruning off rather than deleting everything.
            if (keep <= 0 || !Directory.Exists(folder)) return;
            // Matches on the Safe() prefix, so databases whose names map to the same safe form
            // share one keep count; with keep = 15 and 20 files, the 5 oldest by write time go.
            foreach (var old in new DirectoryInfo(folder)
                         .GetFiles(Safe(database) + "_*" + extension)
                         .OrderByDescending(f => f.LastWriteTimeUtc)
                         .Skip(keep))
                old.Delete();
        }
        catch { /* housekeeping is best-effort */ }
    }
}

/// <summary>Where a backup was written.</summary>
/// <param name="FilePath">The .bak on the SQL Server instance's machine (the .dump on PostgreSQL).</param>
/// <param name="DatabaseName">The backed-up database.</param>
/// <param name="CreatedAt">When the backup completed.</param>
public record DatabaseBackupResult(string FilePath, string DatabaseName, DateTime CreatedAt);
