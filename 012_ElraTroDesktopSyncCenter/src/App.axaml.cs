/*
 * Sets up the desktop app and its tray icon, and keeps it running in the background. The app
 * builds one view model and one main window and relays the view model's notifications and exit
 * requests onto the UI thread. It registers a tray menu and listens for `Program.ShowRequested`,
 * so a second launch brings the window forward. It then starts the view model's initialization
 * without waiting for it. The process ends only through `Exit`, which stops the view model, closes
 * the window and shuts the lifetime down in that order.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using ElraTro.Desktop.SyncCenter.ViewModels;
using ElraTro.Desktop.SyncCenter.Views;
using ElraTro.Desktop.SyncCenter.Services;

namespace ElraTro.Desktop.SyncCenter;

public class App : Application
{
    private MainWindow? _window;
    private MainViewModel? _vm;
    private IClassicDesktopStyleApplicationLifetime? _desktop;
    public static bool StartMinimized { get; set; }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            _desktop = desktop;
            // With explicit shutdown, closing the main window leaves the process and tray icon
            // alive, so only `Shutdown` in `Exit` ends it.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            _vm = new MainViewModel();
            _window = new MainWindow { DataContext = _vm };
            // Posting to the dispatcher lets the view model raise these events from any thread,
            // since toasts and shutdown touch UI objects.
            _vm.Notify += (title, body) => Avalonia.Threading.Dispatcher.UIThread.Post(() => ShowToast(title, body));
            _vm.ExitRequested += () => Avalonia.Threading.Dispatcher.UIThread.Post(Exit);
            CreateTrayIcon();
            // With `--minimized` the window is created but never shown, so the user reaches it
            // through the tray or a second launch.
            if (!StartMinimized) _window.Show();
            Program.ShowRequested += () => Avalonia.Threading.Dispatcher.UIThread.Post(ShowWindow);
            // The task is discarded, so startup and showing the window do not wait for
            // initialization to finish.
            _ = _vm.InitializeAsync();
        }
        base.OnFrameworkInitializationCompleted();
    }

    private void CreateTrayIcon()
    {
        var open = new Avalonia.Controls.NativeMenuItem("Open Sync Center");
        open.Click += (_, _) => ShowWindow();
        var syncNow = new Avalonia.Controls.NativeMenuItem("Sync now");
        syncNow.Click += (_, _) => _vm?.SyncNowCommand.Execute(null);
        var exitItem = new Avalonia.Controls.NativeMenuItem("Exit Sync Center");
        exitItem.Click += (_, _) => Exit();

        var tray = new Avalonia.Controls.TrayIcon
        {
            Icon = new Avalonia.Controls.WindowIcon(Avalonia.Platform.AssetLoader.Open(new Uri("avares://ElraTro.Desktop.SyncCenter/Assets/sync.ico"))),
            ToolTipText = "ElraTro Sync Center",
            Menu = new Avalonia.Controls.NativeMenu
            {
                Items = { open, syncNow, new Avalonia.Controls.NativeMenuItemSeparator(), exitItem }
            },
            IsVisible = true,
        };
        tray.Clicked += (_, _) => ShowWindow();
        Avalonia.Controls.TrayIcon.SetIcons(this, new Avalonia.Controls.TrayIcons { tray });
    }

    /// <summary>
    /// Restores a minimized window, brings it to the front, then starts a refresh whose task is not
    /// awaited.
    /// </summary>
    private void ShowWindow()
    {
        if (_window is null) return;
        _window.Show();
        if (_window.WindowState == Avalonia.Controls.WindowState.Minimized)
            _window.WindowState = Avalonia.Controls.WindowState.Normal;
        _window.Activate();
        _vm?.RefreshAllCommand.ExecuteAsync(null);
    }

    private void ShowToast(string title, string body)
    {
        var toast = new ToastWindow(title, body);
        toast.Clicked += ShowWindow;
        toast.Show();
    }

    private void Exit()
    {
        _vm?.Stop();
        // `AllowClose` is set before `Close` is called.
        if (_window is not null) { _window.AllowClose = true; _window.Close(); }
        _desktop?.Shutdown();
    }
}
