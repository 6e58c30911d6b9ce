/*
 * Stores and reads a shared key/value profile in one database table, on PostgreSQL or SQL Server
 * depending on DatabaseBackupService.IsPostgreSql. WriteAsync creates the table when absent, then
 * upserts every pair inside one transaction, so a batch is saved together or not at all. ReadAsync
 * returns an empty case-insensitive dictionary when the table does not exist yet and turns stored
 * nulls into empty strings. CompareVersions parses two version strings down to major.minor.build
 * and compares them, returning null when either cannot be parsed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Npgsql;

namespace ElraTro.Desktop.Setup;

/// <summary>
/// Profil LAN partage : cles/valeurs stockees dans ElraTro. Le serveur de
/// mise a jour publie sa version ; les terminaux la comparent a la leur — un
/// seul endroit maitrise la version pour tout le LAN.
/// </summary>
public static class LanProfileStore
{
    public const string ServerVersionKey = "ServerVersion";
    public const string AppVersionKey = "AppVersion";
    public const string ServerMachineKey = "ServerMachine";
    public const string SqlServerKey = "SqlServer";
    public const string SharedSettingsKey = "SharedSettings";
    public const string UpdatedAtKey = "UpdatedAtUtc";
    public const string ClientKeyPrefix = "Client:";

    /// <summary>
    /// The table is created only when OBJECT_ID finds none, so this statement can run before every
    /// write; Key is the primary key, capped at 200 characters, and UpdatedAtUtc defaults to the
    /// server's UTC time.
    /// </summary>
    private const string EnsureTableSql = """
        IF OBJECT_ID(N'dbo.ElraTroLanProfile', N'U') IS NULL
            CREATE TABLE dbo.ElraTroLanProfile (
                [Key] NVARCHAR(200) NOT NULL CONSTRAINT PK_ElraTroLanProfile PRIMARY KEY,
                [Value] NVARCHAR(MAX) NULL,
                UpdatedAtUtc DATETIME2 NOT NULL CONSTRAINT DF_ElraTroLanProfile_UpdatedAtUtc DEFAULT SYSUTCDATETIME());
        """;

    private const string UpsertSql = """
        UPDATE dbo.ElraTroLanProfile SET [Value] = @value, UpdatedAtUtc = SYSUTCDATETIME() WHERE [Key] = @key;
        IF @@ROWCOUNT = 0 INSERT dbo.ElraTroLanProfile ([Key], [Value]) VALUES (@key, @value);
        """;

    /// <summary>The PostgreSQL forms of the two statements above; the upsert is one atomic statement there.</summary>
    private const string PgEnsureTableSql = """
        CREATE TABLE IF NOT EXISTS "ElraTroLanProfile" (
            "Key" varchar(200) NOT NULL PRIMARY KEY,
            "Value" text NULL,
            "UpdatedAtUtc" timestamp NOT NULL DEFAULT (now() AT TIME ZONE 'utc'));
        """;

    /// <summary>
    /// ON CONFLICT on the primary key turns a duplicate key into an update of both Value and
    /// UpdatedAtUtc.
    /// </summary>
    private const string PgUpsertSql = """
        INSERT INTO "ElraTroLanProfile" ("Key", "Value") VALUES (@key, @value)
        ON CONFLICT ("Key") DO UPDATE SET "Value" = EXCLUDED."Value", "UpdatedAtUtc" = now() AT TIME ZONE 'utc';
        """;

    /// <summary>Ecrit/met a jour plusieurs entrees du profil partage.</summary>
    public static async Task WriteAsync(string connectionString, IDictionary<string, string?> values, CancellationToken ct = default)
    {
        // The PostgreSQL branch returns early, so the SQL Server code below runs only when
        // IsPostgreSql is false.
        if (DatabaseBackupService.IsPostgreSql)
        {
            await using var pg = new NpgsqlConnection(connectionString);
            await pg.OpenAsync(ct).ConfigureAwait(false);
            // Table creation runs before the transaction begins, so the table stays in place even
            // if a later upsert fails.
            await using (var ensure = new NpgsqlCommand(PgEnsureTableSql, pg))
                await ensure.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            // Every upsert shares this transaction; an exception or cancellation before
            // CommitAsync disposes it uncommitted, so no entry of the batch is saved.
            await using var pgTx = await pg.BeginTransactionAsync(ct).ConfigureAwait(false);
            foreach (var field in values)
            {
                await using var command = new NpgsqlCommand(PgUpsertSql, pg, pgTx);
                command.Parameters.AddWithValue("key", field.Key);
                // A null value is stored as SQL NULL, which ReadAsync later returns as an empty
                // string.
                command.Parameters.AddWithValue("value", (object?)field.Value ?? DBNull.Value);
                await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
            await pgTx.CommitAsync(ct).ConfigureAwait(false);
            return;
        }

        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(ct).ConfigureAwait(false);

        await using (var ensure = new SqlCommand(EnsureTableSql, connection))
            await ensure.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

        // An empty values dictionary still creates the table and commits an empty transaction.
        using var tx = connection.BeginTransaction();
        foreach (var field in values)
        {
            await using var command = new SqlCommand(UpsertSql, connection, tx);
            command.Parameters.AddWithValue("@key", field.Key);
            command.Parameters.AddWithValue("@value", (object?)field.Value ?? DBNull.Value);
            await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        tx.Commit();
    }

    /// <summary>Lit toutes les entrees du profil partage. Dictionnaire vide si la table n'existe pas.</summary>
    public static async Task<Dictionary<string, string>> ReadAsync(string connectionString, CancellationToken ct = default)
    {
        // Keys match ignoring case, so "appversion" finds the AppVersion entry; if rows differ
        // only by case, the last one read wins.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (DatabaseBackupService.IsPostgreSql)
        {
            await using var pg = new NpgsqlConnection(connectionString);
            await pg.OpenAsync(ct).ConfigureAwait(false);
            // to_regclass yields NULL for an unknown relation, so the check is false and the empty
            // dictionary is returned instead of failing on a missing table; the inner quotes keep
            // the mixed-case name.
            await using (var check = new NpgsqlCommand("SELECT to_regclass('\"ElraTroLanProfile\"') IS NOT NULL", pg))
                if (await check.ExecuteScalarAsync(ct).ConfigureAwait(false) is not true) return result;
            await using var pgRead = new NpgsqlCommand("SELECT \"Key\", \"Value\" FROM \"ElraTroLanProfile\"", pg);
            await using var pgReader = await pgRead.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await pgReader.ReadAsync(ct).ConfigureAwait(false))
                result[pgReader.GetString(0)] = pgReader.IsDBNull(1) ? string.Empty : pgReader.GetString(1);
            return result;
        }

        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(ct).ConfigureAwait(false);

        await using (var check = new SqlCommand("SELECT OBJECT_ID(N'dbo.ElraTroLanProfile', N'U')", connection))
        {
            var found = await check.ExecuteScalarAsync(ct).ConfigureAwait(false);
            // OBJECT_ID returns NULL, read as DBNull, when the table is missing; both forms end
            // the read with the empty dictionary.
            if (found == null || found is DBNull) return result;
        }

        await using var read = new SqlCommand("SELECT [Key], [Value] FROM dbo.ElraTroLanProfile", connection);
        await using var reader = await read.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            // Because NULL reads back as an empty string, a caller cannot tell a stored null from
            // a stored empty value.
            result[reader.GetString(0)] = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
        }

        return result;
    }

    /// <summary>
    /// Compare deux versions (x.y.z, preversions ignorees) : -1 = a plus ancien,
    /// 0 = identiques, 1 = a plus recent, null = non comparables.
    /// </summary>
    public static int? CompareVersions(string? a, string? b)
    {
        // Null means unknown, not equal. Example: "1.2" against "1.10.0" parses to 1.2.0 and
        // 1.10.0 and returns -1, since components compare numerically, not as text.
        if (!TryParse(a, out var va) || !TryParse(b, out var vb)) return null;
        return va.CompareTo(vb);
    }

    private static bool TryParse(string? text, out Version version)
    {
        // The out parameter must be assigned on every path; 0.0.0 is what a failed parse leaves
        // behind.
        version = new Version(0, 0, 0);
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Example: " v1.4.2-beta+7" becomes "1.4.2". A lone number such as "3" still fails, since
        // Version.TryParse needs at least two components.
        var trimmed = text.Trim().TrimStart('v', 'V').Split(new[] { '-', '+', ' ' })[0];
        if (!Version.TryParse(trimmed, out var parsed)) return false;
        version = new Version(parsed.Major, Math.Max(0, parsed.Minor), Math.Max(0, parsed.Build));
        return true;
    }
}
