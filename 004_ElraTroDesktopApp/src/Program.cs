/*
 * Sets one date culture for the whole process before the Avalonia app starts, then runs the app
 * with the classic desktop lifetime and returns its exit code.
 */
using System.Globalization;
using Avalonia;

namespace ElraTro.Desktop.App;

internal sealed class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Dates format as dd-MM-yyyy on every thread, as in Sync Center.
        var dateCulture = (CultureInfo)CultureInfo.GetCultureInfo("en-IN").Clone();
        dateCulture.DateTimeFormat.ShortDatePattern = "dd-MM-yyyy";
        CultureInfo.DefaultThreadCurrentCulture = dateCulture;
        CultureInfo.DefaultThreadCurrentUICulture = dateCulture;
        // The Default settings above cover threads created later, and these two cover the thread
        // already running Main.
        CultureInfo.CurrentCulture = dateCulture;
        CultureInfo.CurrentUICulture = dateCulture;

        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().LogToTrace();
}
