using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.DependencyInjection;
using BranoRel.Infrastructure.DependencyInjection;
using BranoRel.Persistence.Context;
using BranoRel.Persistence.DependencyInjection;
using BranoRel.Persistence.Seed;
using BranoRel.Shared.Constants;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using System.Security.Cryptography;

namespace ElraTro.Desktop.Setup;

/// <summary>Checks a database and — for this product's own database — gets it ready: migrated + seeded.</summary>
public class DatabaseProvisioner
{
    /// <summary>Who can sign in as Owner. The reserved support identity is excluded — it must never be quoted back at a customer.</summary>
    private static async Task<string> OwnerHintAsync(SqlConnection conn, CancellationToken ct)
    {
        // Any SQL or state failure yields an empty hint, so the caller's message is unaffected.
        try
        {
            // Active Owners only — an inactive Owner signs nobody in and must not be promised to anyone.
            await using var cmd = new SqlCommand(
                "\r\nSELECT TOP 3 u.Email FROM dbo.Users u\r\nJOIN dbo.UserRoles ur ON ur.UserId = u.Id\r\nJOIN dbo.Roles r ON r.Id = ur.RoleId\r\nWHERE r.Name = N'Owner' AND u.IsActive = 1 AND u.IsDeleted = 0 AND u.NormalizedEmail <> N'CONNECT@BRANOREL.LOCAL'\r\nORDER BY CASE WHEN u.NormalizedEmail = N'OWNER@BRANOREL.LOCAL' THEN 1 ELSE 0 END, u.CreatedAtUtc",
                conn) { CommandTimeout = 15 };
            var emails = new List<string>();
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                var email = r[0] as string;
                if (email is { Length: > 0 }) emails.Add(email);
            }
            // Returns either empty or a sentence with a leading space, ready to append to a status
            // message.
            return emails.Count == 0 ? string.Empty : " Owner sign-in: " + string.Join(" or ", emails.Select(DefaultCredentials.SignInName)) + ".";
        }
        catch (Exception ex) when (ex is SqlException or InvalidOperationException)
        {
            return string.Empty; // the append is a nicety — never risk the status message
        }
    }

    /// <summary>The ERP databases on an instance — every one with a Companies table.</summary>
    public static async Task<IReadOnlyList<string>> ListErpDatabasesAsync(string connectionString, CancellationToken cancellationToken = default)
    {
        if (DatabaseBackupService.IsPostgreSql) return await ListPgErpDatabasesAsync(connectionString, cancellationToken);
        var result = new List<string>();
        try
        {
            // Lists from master with a 10-second connect timeout, whatever database the given
            // string names.
            var b = new SqlConnectionStringBuilder(connectionString) { InitialCatalog = "master", ConnectTimeout = 10 };
            await using var conn = new SqlConnection(b.ConnectionString);
            await conn.OpenAsync(cancellationToken);

            var names = new List<string>();
            // database_id above 4 skips the system databases; state 0 keeps only ONLINE ones.
            await using (var cmd = new SqlCommand("SELECT name FROM sys.databases WHERE database_id > 4 AND state = 0 ORDER BY name", conn))
            await using (var r = await cmd.ExecuteReaderAsync(cancellationToken))
                while (await r.ReadAsync(cancellationToken)) names.Add(r.GetString(0));

            foreach (var n in names)
            {
                try
                {
                    // The name is bracket-escaped for the identifier and quote-escaped because it
                    // sits inside an N'' literal.
                    await using var cmd = new SqlCommand($"SELECT OBJECT_ID(N'[{n.Replace("]", "]]").Replace("'", "''")}].dbo.Companies')", conn);
                    var found = await cmd.ExecuteScalarAsync(cancellationToken);
                    // OBJECT_ID returns NULL when there is no Companies table, which arrives here
                    // as DBNull.
                    if (found is not null and not DBNull) result.Add(n);
                }
                catch (SqlException) { /* unreadable database — not ours to offer */ }
            }
        }
        catch { /* no list — the picker just stays empty */ }
        // Any failure leaves an empty or partial list rather than throwing.
        return result;
    }

    /// <summary>
    /// The PostgreSQL form: the connectable databases of pg_database (listed from the postgres database)
    /// that have a Companies table.
    /// </summary>
    private static async Task<IReadOnlyList<string>> ListPgErpDatabasesAsync(string connectionString, CancellationToken cancellationToken)
    {
        var result = new List<string>();
        try
        {
            var b = new NpgsqlConnectionStringBuilder(connectionString) { Database = "postgres", Timeout = 10, Pooling = false };
            var names = new List<string>();
            await using (var conn = new NpgsqlConnection(b.ConnectionString))
            {
                await conn.OpenAsync(cancellationToken);
                await using var cmd = new NpgsqlCommand("SELECT datname FROM pg_database WHERE NOT datistemplate AND datallowconn ORDER BY datname", conn);
                await using var r = await cmd.ExecuteReaderAsync(cancellationToken);
                while (await r.ReadAsync(cancellationToken)) names.Add(r.GetString(0));
            }

            foreach (var n in names)
            {
                try
                {
                    b.Database = n;
                    await using var conn = new NpgsqlConnection(b.ConnectionString);
                    await conn.OpenAsync(cancellationToken);
                    await using var cmd = new NpgsqlCommand("SELECT to_regclass('\"Companies\"') IS NOT NULL", conn);
                    if (await cmd.ExecuteScalarAsync(cancellationToken) is true) result.Add(n);
                }
                catch (NpgsqlException) { /* unreadable database — not ours to offer */ }
            }
        }
        catch { /* no list — the picker just stays empty */ }
        return result;
    }

    /// <summary>Can we reach this instance with this login at all? (For listing databases there.)</summary>
    public static async Task<bool> TestConnectionAsync(string connectionString, CancellationToken cancellationToken = default)
    {
        try
        {
            if (DatabaseBackupService.IsPostgreSql)
            {
                await using var pg = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(connectionString) { Timeout = 10 }.ConnectionString);
                await pg.OpenAsync(cancellationToken);
                return true;
            }
            // Opens against whatever database the string names, so a missing database also reports
            // false.
            var b = new SqlConnectionStringBuilder(connectionString) { ConnectTimeout = 10 };
            await using var conn = new SqlConnection(b.ConnectionString);
            await conn.OpenAsync(cancellationToken);
            return true;
        }
        catch { return false; }
    }

    /// <summary>A service provider wired to this connection. Disposed by the caller.</summary>
    public static ServiceProvider BuildSeedServices(string connectionString)
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["ConnectionStrings:DefaultConnection"] = connectionString,
                // The server's Database:Provider setting (environment variable Database__Provider).
                ["Database:Provider"] = Environment.GetEnvironmentVariable("Database__Provider"),
                ["Jwt:Issuer"] = "ElraTro.Desktop.Setup",
                ["Jwt:Audience"] = "ElraTro.Desktop.Setup",
                ["Jwt:SigningKey"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(48)),
            })
            .Build();

        var services = new ServiceCollection();
        services.AddApplication();
        services.AddPersistence(configuration);
        services.AddInfrastructure(configuration, false);
        return services.BuildServiceProvider();
    }

    /// <summary>Brings the schema in and writes the seed data; creates the administrator when one is given.</summary>
    public static async Task MigrateAndSeedAsync(string connectionString, AdminAccount? admin = null, CancellationToken cancellationToken = default)
    {
        await using var sp = BuildSeedServices(connectionString);
        using var scope = sp.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        // On PostgreSQL the schema is made from the model; the healer and the migrations are SQL Server's.
        if (db.Database.IsNpgsql())
        {
            await db.Database.EnsureCreatedAsync(cancellationToken);
        }
        else
        {
            // Heal compatibility gaps before the migrations, then repair what is still incompatible after them.
            await DbSchemaHealer.HealSchemaAsync(db, false);
            // Migrations run between the two heal passes; the first pass prepares the schema and the
            // second repairs what is still incompatible afterwards.
            await db.Database.MigrateAsync(cancellationToken);
            await DbSchemaHealer.HealSchemaAsync(db, true);
        }
        await BranchRestoreDetector.DetectAsync(db, cancellationToken);
        var passwordHasher = scope.ServiceProvider.GetRequiredService<IPasswordHasher>();
        // Seeding happens only after the schema is migrated and healed.
        await DbInitializer.SeedAsync(db, passwordHasher);

        // Without an admin account only the desktop owner's first password is ensured; otherwise
        // the given administrator is created.
        if (admin is null)
        {
            await DbInitializer.EnsureDesktopOwnerFirstPasswordAsync(db, passwordHasher, cancellationToken);
        }
        else
        {
            await DbInitializer.CreateOwnerAdministratorAsync(db, passwordHasher,
                admin.FullName, admin.Email, admin.Phone, admin.Password, cancellationToken);
        }
    }
}
