using Microsoft.Data.SqlClient;
using ElraTro.Desktop.Core.Setup;
using Serilog;

namespace ElraTro.Desktop.Host;

/// <summary>
/// Makes sure the application's database is created IN the configured data folder.
/// <para>
/// Only for a database that does not exist yet, and only where the SQL Server instance runs on THIS
/// machine, since [CREATE DATABASE] resolves the path on the server's own file system. A database that
/// already exists is left alone. A failure is logged and never stops the application from starting:
/// the database is then created in SQL Server's own folder as usual.
/// </para>
/// </summary>
public static class DataFolderDatabase
{
    /// <summary>
    /// Creates the database in the data folder when it does not exist and the server is local.
    /// Returns whether it was created by this call.
    /// </summary>
    public static async Task<bool> EnsureAsync(string? connectionString, string? overrideFolder = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(connectionString)) return false; // no connection string - nothing to create

        // The configured data folder; without one, SQL Server's own folder is used.
        var folder = DataFolderSettings.Configured(overrideFolder);
        if (folder is null) return false;

        try
        {
            // Asked of the engine, through [master]: whether a database of this name already exists.
            var builder = new SqlConnectionStringBuilder(connectionString);
            var name = builder.InitialCatalog;
            // An empty name or master is never created: the check and the create both run against
            // master.
            if (string.IsNullOrWhiteSpace(name) || name.Equals("master", StringComparison.OrdinalIgnoreCase)) return false;

            builder.InitialCatalog = "master";
            // The timeout is raised to at least 15 seconds and is never lowered.
            builder.ConnectTimeout = Math.Max(builder.ConnectTimeout, 15);

            await using var connection = new SqlConnection(builder.ConnectionString);
            await connection.OpenAsync(ct);

            await using (var probe = connection.CreateCommand())
            {
                probe.CommandText = "SELECT DB_ID(@n)";
                probe.Parameters.AddWithValue("@n", name);
                var existing = await probe.ExecuteScalarAsync(ct);

                // The database already exists, wherever its files are: nothing is created.
                if (existing is not null && existing is not System.DBNull) return false;
            }

            // Created only when the server is this machine, since the path is resolved on the server.
            var created = false;
            // For a remote server nothing is created and false is returned, so the usual creation
            // elsewhere goes ahead.
            if (IsLocal(builder.DataSource))
            {
                Directory.CreateDirectory(folder);

                await using var command = connection.CreateCommand();
                command.CommandTimeout = 300; // creating the files can take a while

                // The folder is created first, because CREATE DATABASE does not create missing
                // directories.
                command.CommandText = DataFolderSettings.CreateDatabaseSql(name, folder);
                await command.ExecuteNonQueryAsync(ct);
                Log.Information("Database {Name} created in the data folder {Folder}", name, folder);

                created = true;
            }
            return created;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not create the database in the data folder {Folder} ({Message}) - SQL Server's own folder is used.", folder, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Whether the selected SQL Server is THIS machine: its data source names this machine, or names no
    /// machine at all (which SqlClient reads as the local one).
    /// </summary>
    public static bool IsLocal(string? dataSource)
    {
        var server = (dataSource ?? string.Empty).Trim();
        // A "tcp:" prefix is removed before the machine name is compared.
        if (server.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase)) server = server[4..];
        // For "np:" and "lpc:", everything up to the first colon is dropped.
        if (server.StartsWith("np:", StringComparison.OrdinalIgnoreCase) || server.StartsWith("lpc:", StringComparison.OrdinalIgnoreCase))
            server = server[(server.IndexOf(':') + 1)..];

        // An instance IS "machine\instance" - only the machine part is asked about.
        server = server.Split('\\', ',')[0].Trim();

        return server.Length == 0                                       // empty - SqlClient's own default
            || server == "." || server == "(local)" || server == "localhost" || server == "127.0.0.1" || server == "::1"
            || server.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
            || server.StartsWith("(localdb)", StringComparison.OrdinalIgnoreCase); // LocalDB always runs locally
    }
}
