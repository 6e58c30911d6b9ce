using System.Reflection;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using ElraTro.Desktop.App.Tests;
using Npgsql;

[assembly: AvaloniaTestApplication(typeof(TestAppBuilder))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElraTro.Desktop.App.Tests;

/// <summary>
/// The real App as Program.BuildAvaloniaApp configures it, on the headless platform, with the
/// classic desktop lifetime so App builds its container and main window as on start. The app's
/// own settings folder is a fresh temporary one, and its embedded server gets a database of its own.
/// </summary>
public static class TestAppBuilder
{
    public static string BaseConnection { get; } = Environment.GetEnvironmentVariable("ELRATRO_PG_CONNECTION")
        ?? "Host=127.0.0.1;Port=5432;Database=elratro;Username=elratro;Password=elratro";

    /// <summary>A connection string to a new, uniquely named database on the same server.</summary>
    public static string UniqueDatabase() => new NpgsqlConnectionStringBuilder(BaseConnection)
    {
        Database = "elratro_test_" + Guid.NewGuid().ToString("N")[..12]
    }.ConnectionString;

    public static async Task DropDatabaseAsync(string connectionString)
    {
        NpgsqlConnection.ClearAllPools();
        await using var conn = new NpgsqlConnection(BaseConnection);
        await conn.OpenAsync();
        var name = new NpgsqlConnectionStringBuilder(connectionString).Database;
        await using var drop = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{name}\" WITH (FORCE)", conn);
        await drop.ExecuteNonQueryAsync();
    }

    /// <summary>The database of the app's own embedded server (ELRATRO_PG_CONNECTION as the app reads it).</summary>
    public static string AppDatabase { get; private set; } = "";

    public static AppBuilder BuildAvaloniaApp()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("elratro-app-").FullName);
        Environment.SetEnvironmentVariable("ELRATRO_PG_CONNECTION", AppDatabase = UniqueDatabase());
        var builder = AppBuilder.Configure<App>()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions())
            .WithInterFont()
            .LogToTrace();
        // What StartWithClassicDesktopLifetime hands the builder (the headless session sets up the
        // app itself and gives it no lifetime; Avalonia takes one only before the app is set up).
        typeof(AppBuilder).GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
            .Single(f => f.FieldType == typeof(IApplicationLifetime))
            .SetValue(builder, new ClassicDesktopStyleApplicationLifetime());
        return builder;
    }
}
