using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using ElraTro.Desktop.App.ViewModels;
using ElraTro.Desktop.App.Views;
using ElraTro.Desktop.Host;
using Microsoft.Extensions.DependencyInjection;

namespace ElraTro.Desktop.App.Tests;

public class AppStartTests
{
    [AvaloniaFact]
    public async Task The_main_window_opens_on_the_licence_screen()
    {
        var desktop = Assert.IsAssignableFrom<IClassicDesktopStyleApplicationLifetime>(Application.Current!.ApplicationLifetime);
        var window = Assert.IsType<MainWindow>(desktop.MainWindow);
        var shell = Assert.IsType<MainWindowViewModel>(window.DataContext);
        window.Show();
        try
        {
            // The licence check runs off the UI thread at start; no licence exists, so it locks.
            for (var i = 0; i < 300 && shell.CurrentContent is not LicenseViewModel; i++)
                await Task.Delay(100);

            Assert.IsType<LicenseViewModel>(shell.CurrentContent);
            Assert.False(shell.IsShellVisible);
            Assert.Single(window.GetVisualDescendants().OfType<LicenseView>());
        }
        finally
        {
            // The app started its embedded server at once; let it finish, then stop it and drop its database.
            Assert.True(await shell.Login.WaitUntilReady!());
            await ((EmbeddedHostManager)App.Services!.GetRequiredService<IEmbeddedHostManager>()).DisposeAsync();
            await TestAppBuilder.DropDatabaseAsync(TestAppBuilder.AppDatabase);
        }
    }
}
