/*
 * Acts as the entry point, which either prepares the database for setup or starts a single desktop
 * instance. Every path first fixes the culture so that short dates format as dd-MM-yyyy. A named
 * mutex detects an instance that is already running. On Windows, a named auto-reset event lets a
 * later launch signal the first one, whose background thread raises `ShowRequested` for `App` to
 * handle.
 */
using System.Globalization;
using System.Threading;
using Avalonia;
using ElraTro.Desktop.SyncCenter.Services;

namespace ElraTro.Desktop.SyncCenter;

internal sealed class Program
{
    private const string InstanceName = "ElraTro.SyncCenter.SingleInstance";

    public static event Action? ShowRequested;

    [STAThread]
    public static int Main(string[] args)
    {
        // `GetCultureInfo` returns a read-only culture, so it is cloned before its date pattern is
        // changed. Both the default and current settings are assigned so that new threads and this
        // thread use it.
        var dateCulture = (CultureInfo)CultureInfo.GetCultureInfo("en-IN").Clone();
        dateCulture.DateTimeFormat.ShortDatePattern = "dd-MM-yyyy";
        CultureInfo.DefaultThreadCurrentCulture = dateCulture;
        CultureInfo.DefaultThreadCurrentUICulture = dateCulture;
        CultureInfo.CurrentCulture = dateCulture;
        CultureInfo.CurrentUICulture = dateCulture;

        // Setup mode runs before the mutex check, so it works even while the app is already
        // running.
        if (args.Any(a => string.Equals(a, "--init-db", StringComparison.OrdinalIgnoreCase)))
            return InitDatabase(args);

        using var mutex = new Mutex(true, InstanceName, out var createdNew);
        // Named events exist only on Windows; elsewhere a later copy just exits without waking the first.
        using var showSignal = OperatingSystem.IsWindows() ? new EventWaitHandle(false, EventResetMode.AutoReset, InstanceName + ".Show") : null;
        // `createdNew` is false when another process already holds the name, so this copy only
        // signals that process and exits with 0.
        if (!createdNew)
        {
            showSignal?.Set();
            return 0;
        }
        // Auto-reset means each `Set` releases one `WaitOne`, giving one `ShowRequested` per later
        // launch. The thread is a background thread, so it does not keep the process alive.
        var listener = new Thread(() =>
        {
            while (true)
            {
                showSignal!.WaitOne();
                ShowRequested?.Invoke();
            }
        }) { IsBackground = true, Name = "SyncCenter.ShowListener" };
        if (showSignal is not null) listener.Start();
        App.StartMinimized = args.Any(a => string.Equals(a, "--minimized", StringComparison.OrdinalIgnoreCase));
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    private static int InitDatabase(string[] args)
    {
        var logPath = Path.Combine(Path.GetTempPath(), "ElraTro-SyncCenter-init.log");
        try
        {
            // The connection string is resolved in a set order. For `--init-db --connection X` it
            // uses X. If the flag is missing or is the last argument, it tries the stored string,
            // then the local SQL Express default.
            var connection = args.SkipWhile(a => !string.Equals(a, "--connection", StringComparison.OrdinalIgnoreCase))
                .Skip(1).FirstOrDefault() ?? ErpDatabase.ReadElraTroionString() ??
                "Server=localhost\\SQLEXPRESS;Database=ElraTro;Trusted_Connection=True;TrustServerCertificate=True;MultipleActiveResultSets=True;";
            var syncDb = new SyncCenterDatabase(connection);
            syncDb.EnsureCreatedAsync().GetAwaiter().GetResult();
            syncDb.LogAsync("Info", $"Sync Center database {syncDb.DatabaseName} created/verified by Setup.").GetAwaiter().GetResult();
            File.WriteAllText(logPath, $"OK {syncDb.DatabaseName} on {syncDb.ServerName}");
            return 0;
        }
        catch (Exception ex)
        {
            // If writing the failure log fails, that error is swallowed so the process still
            // returns exit code 1.
            try { File.WriteAllText(logPath, "FAILED " + ex); } catch { }
            return 1;
        }
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().LogToTrace();
}
