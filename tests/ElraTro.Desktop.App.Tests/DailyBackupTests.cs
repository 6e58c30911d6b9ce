/*
 * Runs the data tools' daily backup against the fixture's PostgreSQL database, where each weekday
 * has its own slot folder under the chosen folder. Backing up now must replace today's zip and
 * leave another day's slot alone. The zip must hold a single dump plus backup-info.json, and the
 * runner's check of today's slot must then pass.
 */
using System.IO.Compression;
using ElraTro.Desktop.App.Infrastructure;
using ElraTro.Desktop.App.ViewModels;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Backup;
using ElraTro.Desktop.Core.Settings;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace ElraTro.Desktop.App.Tests;

/// <summary>The data tools' daily backup ("Back up now") on the PostgreSQL stand-in, as run.sh starts the app.</summary>
public class DailyBackupTests(HostFixture fixture) : IClassFixture<HostFixture>
{
    [Fact]
    public async Task Back_up_now_replaces_the_days_old_zip_and_keeps_no_dump_beside_it()
    {
        // Sets the provider and connection through process-wide environment variables, which stay
        // set for any later test in the same process.
        Environment.SetEnvironmentVariable("Database__Provider", "PostgreSQL");
        Environment.SetEnvironmentVariable("ConnectionStrings__DefaultConnection", fixture.Connection);
        var settings = new LocalSettingsStore(Path.Combine(Directory.CreateTempSubdirectory("elratro-daily-").FullName, "settings.json"));
        var client = new ServiceCollection().AddElraTroClient(o => o.BaseUrl = fixture.BaseUrl).BuildServiceProvider().GetRequiredService<IElraTroClient>();
        var runner = new DailyBackupRunner(settings, fixture.Host);
        var tools = new CompanyDataToolsViewModel(client, settings, fixture.Host, runner)
        {
            DailyFolder = Directory.CreateTempSubdirectory("elratro-backups-").FullName
        };
        tools.SaveDailySettings();
        var database = new NpgsqlConnectionStringBuilder(fixture.Connection).Database!;
        var today = DateTime.Today.DayOfWeek;
        var slot = WeeklyBackupStore.SlotFolder(tools.DailyFolder, database, today);
        // Adding one modulo 7 wraps Saturday (6) round to Sunday (0), so the second slot is a
        // different weekday.
        var otherDay = WeeklyBackupStore.SlotFolder(tools.DailyFolder, database, (DayOfWeek)(((int)today + 1) % 7));
        Directory.CreateDirectory(slot);
        Directory.CreateDirectory(otherDay);
        // The old file in today's slot has exactly the zip name, so the single-file check shows it
        // was overwritten rather than joined by a second file.
        await File.WriteAllTextAsync(Path.Combine(slot, WeeklyBackupStore.ZipName(database, today)), "last week's backup");
        await File.WriteAllTextAsync(Path.Combine(otherDay, "kept.zip"), "another day's backup");

        await tools.DailyBackupNowAsync();

        Assert.Null(tools.ErrorMessage);
        Assert.StartsWith($"{today}'s backup saved", tools.StatusMessage);
        var zip = Assert.Single(Directory.GetFiles(slot));
        Assert.Equal(WeeklyBackupStore.ZipName(database, today), Path.GetFileName(zip));
        using (var archive = ZipFile.OpenRead(zip))
            Assert.Equal([".dump", "backup-info.json"], archive.Entries.Select(e => e.Name.EndsWith(".dump") ? ".dump" : e.Name).Order());
        Assert.True(File.Exists(Path.Combine(otherDay, "kept.zip")));
        Assert.True((await runner.CheckSlotAsync(tools.DailySlots.Single(r => r.IsToday).Slot)).Ok);
    }
}
