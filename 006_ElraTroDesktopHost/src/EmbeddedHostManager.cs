using ElraTro.Desktop.Host.DataSecure;
using ElraTro.Licensing;
using BranoRel.Api.Extensions;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Persistence.Context;
using BranoRel.Persistence.DependencyInjection;
using BranoRel.Persistence.Seed;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using System.Security.Cryptography;

namespace ElraTro.Desktop.Host;

/// <summary>
/// Boots the ElraTro ASP.NET Core host inside the desktop process.
/// The host listens on a local port, prepares the database before it starts
/// serving requests, and stays alive until it is stopped or disposed.
/// </summary>
public class EmbeddedHostManager : IEmbeddedHostManager, IAsyncDisposable
{
    /// <summary>
    /// Null until StartAsync builds the host and null again after StopAsync, so IsRunning simply
    /// tracks this field.
    /// </summary>
    private WebApplication? _app;
    private string _baseUrl = string.Empty;
    private int _port;
    private bool _isListeningOnAllInterfaces;

    // Optional guard supplied by the hosting process. When it is not set,
    // the host creates and registers its own desktop guard.
    public ILicenseGuard? LicenseGuard { get; init; }

    public string BaseUrl => _baseUrl;
    public int Port => _port;
    public bool IsRunning => _app != null;
    public bool IsListeningOnAllInterfaces => _isListeningOnAllInterfaces;

    /// <summary>
    /// A second call while running returns the existing URL and ignores the new port, connection
    /// string and interface choice.
    /// </summary>
    public async Task<string> StartAsync(int port = 0, string? connectionString = null, bool listenOnAllInterfaces = false, CancellationToken cancellationToken = default)
    {
        if (IsRunning)
        {
            return _baseUrl;
        }

        // Port 0 or a negative port means "pick one": a free loopback port is probed, though
        // another process could take it before Kestrel binds.
        if (port <= 0)
        {
            port = GetAvailablePort();
        }

        _port = port;
        _isListeningOnAllInterfaces = listenOnAllInterfaces;
        // The base URL always names the loopback address, even when listening on all interfaces,
        // because it is the address the desktop process itself uses.
        _baseUrl = $"http://127.0.0.1:{_port}";

        // Resolve the runtime environment from ELRATRO_ENVIRONMENT;
        // when it is unset the host runs as Production.
        var environmentName = Environment.GetEnvironmentVariable("ELRATRO_ENVIRONMENT");
        var options = new WebApplicationOptions
        {
            EnvironmentName = string.IsNullOrWhiteSpace(environmentName)
                ? Environments.Production
                : environmentName
        };

        var builder = WebApplication.CreateBuilder(options);

        builder.WebHost.ConfigureKestrel(options =>
        {
            var ip = listenOnAllInterfaces
                ? System.Net.IPAddress.Any
                : System.Net.IPAddress.Loopback;
            options.Listen(ip, _port);
            // Request bodies are capped at 100 MiB (104,857,600 bytes).
            options.Limits.MaxRequestBodySize = 100 * 1024 * 1024;
        });

        // ELRATRO_PG_CONNECTION puts the ERP database on a PostgreSQL server (its value is the connection
        // string unless the caller passes one); SQL Server stays the default.
        var pgConnection = Environment.GetEnvironmentVariable("ELRATRO_PG_CONNECTION");
        if (!string.IsNullOrEmpty(pgConnection))
        {
            builder.Configuration["Database:Provider"] = "PostgreSQL";
            connectionString ??= pgConnection;
        }

        // Use the caller's connection string; when neither the caller nor the
        // configuration supplies one, fall back to the local SQLEXPRESS instance.
        if (!string.IsNullOrEmpty(connectionString))
        {
            builder.Configuration["ConnectionStrings:DefaultConnection"] = connectionString;
        }
        else if (string.IsNullOrEmpty(builder.Configuration.GetConnectionString("DefaultConnection")))
        {
            builder.Configuration["ConnectionStrings:DefaultConnection"] =
                "Server=localhost\\SQLEXPRESS;Database=ElraTro;Trusted_Connection=True;TrustServerCertificate=True;MultipleActiveResultSets=True;";
        }
        // Marks the configuration as the desktop host before the shared API registrations read it.
        builder.Configuration["Hosting:Desktop"] = "true";

        // Without a configured signing key, sign access tokens with the
        // per-installation key stored on this machine.
        if (string.IsNullOrEmpty(builder.Configuration["Jwt:SigningKey"]))
        {
            // Issuer, audience and lifetimes are set only together with the installation key; a
            // configured signing key keeps whatever the configuration already holds for these.
            builder.Configuration["Jwt:SigningKey"] = GetOrCreateInstallationSigningKey();
            builder.Configuration["Jwt:Issuer"] = "ElraTro.Desktop";
            builder.Configuration["Jwt:Audience"] = "ElraTro.Desktop";
            builder.Configuration["Jwt:AccessTokenExpirationMinutes"] = "15";
            builder.Configuration["Jwt:RefreshTokenExpirationDays"] = "30";
        }

        builder.Host.UseSerilog((ctx, lc) => lc
            .MinimumLevel.Information()
            .WriteTo.Debug()
            .WriteTo.Console());

        // Reuse the same DI registrations as BranoRel.Api so the
        // embedded host has every controller wired up identically.
        builder.Services.AddElraTroApiCore(
            builder.Configuration,
            builder.Environment,
            useProductionCors: false);

        // A hosting process may supply its own guard. Otherwise this host
        // guards itself and warms the guard before registering it.
        ILicenseGuard? guard = LicenseGuard;
        if (guard == null)
        {
            var desktopGuard = new DesktopLicenseGuard();
            // The guard is warmed here, before any request can reach it; a guard supplied by the
            // hosting process is registered as given.
            desktopGuard.Warm();
            guard = desktopGuard;
        }
        builder.Services.AddSingleton<ILicenseGuard>(guard);

        // Local access-recovery verifier used by the desktop host.
        builder.Services.AddSingleton<IAccessRecoveryVerifier>(new DesktopAccessRecoveryVerifier());

        // The Data Secure machine client runs as a background service.
        builder.Services.AddHostedService<DataSecureRunner>();

        _app = builder.Build();

        // The pipeline is wired before the database work so that the host only has to start once
        // preparation is done.
        _app.UseElraTroApiCorePipeline(_app.Environment);

        // Prepare the database (schema repair, migrations, seed) before the
        // host starts serving requests.
        var upkeepSkipped = await PrepareDatabaseAsync(cancellationToken);

        // The host starts even if preparation logged errors, because PrepareDatabaseAsync swallows
        // its own exceptions.
        try
        {
            await _app.StartAsync(cancellationToken);
        }
        catch
        {
            await _app.DisposeAsync();
            _app = null;
            _baseUrl = string.Empty;
            throw;
        }

        // One small EF probe after the host has started, to remove the
        // first-query penalty. When upkeep was skipped, the owner's first
        // password is synchronised here instead.
        var warmUpApp = _app;
        // Fire-and-forget: start-up does not wait for the probe, and any failure is only logged at
        // Debug level.
        _ = Task.Run(async () =>
        {
            try
            {
                using var scope = warmUpApp.Services.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
                // Touching Model forces EF to build the model now instead of on the first real
                // request.
                _ = db.Model;
                await db.Users.AsNoTracking().AnyAsync();
                // True only when the ready marker was current, because the owner password sync
                // otherwise already ran inside PrepareDatabaseAsync.
                if (upkeepSkipped)
                {
                    await DbInitializer.EnsureDesktopOwnerFirstPasswordAsync(
                        db,
                        scope.ServiceProvider.GetRequiredService<IPasswordHasher>());
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Warm-up skipped: {Message}", ex.Message);
            }
        });

        return _baseUrl;
    }

    /// <summary>
    /// Returns true only when the ready marker says the database is current and upkeep was skipped;
    /// every other path, failures included, returns false.
    /// </summary>
    private async Task<bool> PrepareDatabaseAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var scope = _app!.Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            // On PostgreSQL the schema is made from the model; the SQL Server steps (data-folder database,
            // schema healer, migrations) do not apply there.
            var postgreSql = PersistenceServiceExtensions.IsPostgreSql(_app.Configuration);
            // The database is ensured before the marker is read, since the marker lives inside
            // that database.
            if (!postgreSql)
                await DataFolderDatabase.EnsureAsync(db.Database.GetConnectionString(), null, cancellationToken);
            var ready = await DatabaseReadyMarker.ReadAsync(db, cancellationToken);
            if (ready.IsCurrent)
            {
                Serilog.Log.Information(
                    "Database {Key} is up to date - upkeep skipped.",
                    ready.Key);
                // Upkeep is skipped, but the restore check still runs so a
                // database copied or restored while the app was closed is caught.

                try
                {
                    var restored = await BranchRestoreDetector.DetectAsync(db, cancellationToken);
                    if (restored > 0)
                    {
                        Serilog.Log.Warning(
                            "This branch database was restored or copied since it was last verified - data entry is on hold until Sync Center has checked it against HQ.");
                    }
                }
                catch (Exception ex)
                {
                    Serilog.Log.Warning(ex, "Branch restore check notice on host start: {Message}", ex.Message);
                }
                return true;
            }

            // Each upkeep step runs in its own try so one failure does not stop the later steps;
            // any failure only clears this flag.
            var upkeepComplete = true;
            try
            {
                // Heal the schema before and after the migration, then check
                // whether the branch database was restored or copied.
                if (postgreSql)
                {
                    await db.Database.EnsureCreatedAsync(cancellationToken);
                }
                else
                {
                    await DbSchemaHealer.HealSchemaAsync(db, forceRerun: false);
                    await db.Database.MigrateAsync(cancellationToken);
                    // The second heal runs after the migration and is told that a repair was already
                    // attempted.
                    await DbSchemaHealer.HealSchemaAsync(db, forceRerun: true);
                }

                var restored = await BranchRestoreDetector.DetectAsync(db, cancellationToken);
                if (restored > 0)
                {
                    Serilog.Log.Warning(
                        "This branch database was restored or copied since it was last verified - data entry is on hold until Sync Center has checked it against HQ.");
                }
            }
            catch (Exception ex)
            {
                upkeepComplete = false;
                Serilog.Log.Warning(ex, "Database migrate notice on host start: {Message}", ex.Message);
            }

            var passwordHasher = scope.ServiceProvider.GetRequiredService<IPasswordHasher>();

            try
            {
                await DbInitializer.SeedAsync(db, passwordHasher);
            }
            catch (Exception ex)
            {
                upkeepComplete = false;
                Serilog.Log.Warning(ex, "DbInitializer seed notice on host start: {Message}", ex.Message);
            }

            // Keep the local Owner's first password in sync on every upkeep pass.
            try
            {
                await DbInitializer.EnsureDesktopOwnerFirstPasswordAsync(
                    db, passwordHasher, cancellationToken);
            }
            catch (Exception ex)
            {
                upkeepComplete = false;
                Serilog.Log.Warning(ex, "Owner password sync notice on host start: {Message}", ex.Message);
            }

            // Only a fully completed pass is recorded. A pass that lost a step
            // re-runs on the next start.
            if (upkeepComplete)
            {
                // Saves the same key that was read, so the next start can skip upkeep while that
                // key stays current.
                await DatabaseReadyMarker.SaveAsync(
                    db, ready.Key, cancellationToken);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Database auto-migration notice on host start: {Message}", ex.Message);
        }

        // Also reached after an outer exception, so the warm-up does not run the owner password
        // sync a second time.
        return false;
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        if (_app != null)
        {
            await _app.StopAsync(cancellationToken);
            // The instance is disposed and cleared, so a later StartAsync builds a new host rather
            // than restarting this one.
            await _app.DisposeAsync();
            _app = null;
            _baseUrl = string.Empty;
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Pick a free TCP port on the loopback interface by binding a
    /// throwaway listener and immediately releasing it.
    /// </summary>
    private static int GetAvailablePort()
    {
        using var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        // The port is free only at the moment it is released; nothing holds it for the caller.
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Persists one random signing key under the user's local application
    /// data folder and reuses it across app starts so existing login
    /// sessions remain valid after restart.
    /// </summary>
    internal static string GetOrCreateInstallationSigningKey()
    {
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BranoRel");
        var path = Path.Combine(root, "host-signing.key");

        try
        {
            if (File.Exists(path))
            {
                var existing = File.ReadAllText(path).Trim();
                // A file holding fewer than 64 characters after trimming is treated as unusable
                // and overwritten with a new key.
                if (existing.Length >= 64)
                {
                    return existing;
                }
            }

            Directory.CreateDirectory(root);
            // 64 random bytes encode to 88 Base64 characters, which passes the 64-character check
            // on the next read.
            var created = Convert.ToBase64String(RandomNumberGenerator.GetBytes(64));
            File.WriteAllText(path, created);
            return created;
        }
        catch
        {
            // Fallback when the key file cannot be read or written:
            // a fresh random key for this run only.
            return Convert.ToBase64String(RandomNumberGenerator.GetBytes(64));
        }
    }
}
