/*
 * Runs the update screen's check and download against a local feed process that serves version
 * 9.1.0, and rewrites the installer between the check and the download. The download must then be
 * refused as a SHA-256 mismatch, with nothing ready to install and the staging folder left empty.
 */
using Avalonia.Headless.XUnit;
using ElraTro.Desktop.App.ViewModels;
using ElraTro.Desktop.Core.Settings;
using ElraTro.Desktop.Core.Updates;

namespace ElraTro.Desktop.App.Tests;

/// <summary>The app-update screen against the update-feed stand-in (stubs/UpdateFeed), on the UI thread as in the app.</summary>
public class AppUpdateTests
{
    [AvaloniaFact]
    public async Task A_newer_version_is_found_and_an_installer_whose_checksum_is_wrong_is_refused()
    {
        var folder = Directory.CreateTempSubdirectory("elratro-update-").FullName;
        var installer = Path.Combine(folder, "ElraTro-Setup-9.1.0.exe");
        await File.WriteAllBytesAsync(installer, [.. "MZ setup 9.1.0"u8]);
        await using var feed = await StandIn.StartAsync("UpdateFeed", "--version", "9.1.0", "--file", installer);
        var settings = new LocalSettingsStore(Path.Combine(folder, "settings.json"));
        var staging = Path.Combine(folder, "staging");
        // The app version passed is 2.0.9, below the feed's 9.1.0, so the check must report an
        // update as available.
        var vm = new AppUpdateViewModel(new AppUpdateService(settings, null, "2.0.9", staging)) { UpdateFeedSource = feed.Url };
        vm.SaveFeedSource();

        await vm.CheckForUpdatesAsync();
        await File.WriteAllBytesAsync(installer, [.. "MZ tampered"u8]);
        await vm.DownloadAndApplyUpdateAsync();

        Assert.Equal(("9.1.0", true), (vm.LatestVersion, vm.IsUpdateAvailable));
        Assert.Equal("Update not installed: The downloaded update did not pass the integrity check (SHA-256 mismatch) and was deleted. Try again later.", vm.StatusMessage);
        Assert.False(vm.IsReadyToInstall);
        Assert.Empty(Directory.GetFiles(staging));
    }
}
