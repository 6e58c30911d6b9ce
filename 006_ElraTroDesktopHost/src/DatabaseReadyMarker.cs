using System.Text.Json;
using BranoRel.Persistence.Context;
using Microsoft.EntityFrameworkCore;

namespace ElraTro.Desktop.Host;

/// <summary>
/// Remembers, per database, that its migrations have been applied by this build. A database that has
/// been recorded this way does not need to be checked or waited for again until the build or the
/// shipped migrations change.
/// </summary>
public static class DatabaseReadyMarker
{
    /// <summary>Where the record lives: a JSON file in the user's local application data folder.</summary>
    internal static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BranoRel", "database-ready.json");

    /// <summary>
    /// Identifies this build: the MVID of the Persistence assembly, which changes on every compile - so a
    /// record written by one build never vouches for another. Combined with the last migration the
    /// database reports, so a database that has not been migrated by this build is asked about again.
    /// </summary>
    internal static string ProgramBuild => typeof(ApplicationDbContext).Assembly.ManifestModule.ModuleVersionId.ToString("N");

    /// <summary>
    /// Whether this database's migrations have been applied BY THIS BUILD. Failing to look is never "yes".
    /// </summary>
    public static async Task<State> ReadAsync(ApplicationDbContext db, CancellationToken ct)
    {
        var connection = db.Database.GetDbConnection();
        // The key is lower-cased, so the same server and database written in different case share
        // one record.
        var key = (connection.DataSource + "|" + connection.Database).ToLowerInvariant();

        string? lastMigration = null;
        try
        {
            // A brand-new database has no history table: [IF OBJECT_ID(...)] then returns nothing, and
            // the database is reported as not migrated.
            var opened = connection.State != System.Data.ConnectionState.Open;
            // Only a connection opened here is closed again; one already open belongs to the
            // context and is left open.
            if (opened) await connection.OpenAsync(ct);
            try
            {
                await using var command = connection.CreateCommand();
                command.CommandText = "IF OBJECT_ID(N'dbo.__EFMigrationsHistory') IS NOT NULL SELECT MAX(MigrationId) FROM dbo.__EFMigrationsHistory";
                // A missing table, an empty table or a NULL maximum all come back as null, which
                // never counts as current.
                lastMigration = await command.ExecuteScalarAsync(ct) as string;
            }
            finally
            {
                if (opened) await connection.CloseAsync();
            }
        }
        catch
        {
            // On any failure the value is empty and the state is not current, so SaveAsync records
            // nothing for it.
            return new State(key, string.Empty, false);
        }

        var latest = db.Database.GetMigrations().LastOrDefault();
        var value = string.Concat(ProgramBuild, "|", lastMigration);
        // Current needs all three: the database's last migration equals the newest shipped one,
        // and the stored record equals this build plus that migration. For example, build "ab12"
        // and migration "2024_Init" must be stored as "ab12|2024_Init".
        var current = lastMigration is not null && string.Equals(lastMigration, latest, StringComparison.Ordinal)
            && Load().TryGetValue(key, out var stored) && string.Equals(stored, value, StringComparison.Ordinal);

        return new State(key, value, current);
    }

    private static readonly SemaphoreSlim FileLock = new SemaphoreSlim(1, 1);

    /// <summary>Records that this database's migrations have been applied.</summary>
    public static async Task SaveAsync(ApplicationDbContext db, string key, CancellationToken ct)
    {
        // The state is read again after migrating, so the value recorded is the one the database
        // reports now, not the one seen before.
        var after = await ReadAsync(db, ct);
        // A value ending in "|" means no migration was found; recording it would vouch for an
        // unmigrated database.
        if (string.IsNullOrEmpty(after.Value) || after.Value.EndsWith("|", StringComparison.Ordinal)) return;

        // One save of the shared file at a time: the file is rewritten whole, so overlapping saves could
        // otherwise lose each other's records.
        await FileLock.WaitAsync(ct);
        try
        {
            var all = Load();
            // The key from the caller is used as given, while the value comes from the fresh read.
            all[key] = after.Value;

            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var temp = FilePath + ".tmp";
            // Writing to a temporary file and then moving it means a reader sees either the old
            // file or the new one, never a half-written file.
            await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(all), ct);
            File.Move(temp, FilePath, overwrite: true);
        }
        catch
        {
            // A record that is not kept only costs one more check next time.
        }
        finally
        {
            FileLock.Release();
        }
    }

    private static System.Collections.Concurrent.ConcurrentDictionary<string, string> Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<System.Collections.Concurrent.ConcurrentDictionary<string, string>>(File.ReadAllText(FilePath))
                       ?? new System.Collections.Concurrent.ConcurrentDictionary<string, string>();
        }
        catch
        {
            // A record that cannot be read is treated as absent.
        }
        // A missing file, unreadable JSON or a JSON null all lead to an empty set of records.
        return new System.Collections.Concurrent.ConcurrentDictionary<string, string>();
    }

    /// <summary>The state of a database with regard to its migrations.</summary>
    public sealed record State(string Key, string Value, bool IsCurrent);
}
