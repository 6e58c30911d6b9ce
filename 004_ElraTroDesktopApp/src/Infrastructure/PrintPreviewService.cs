using Avalonia.Controls.ApplicationLifetimes;
using ElraTro.Desktop.App.Views;
using ElraTro.Desktop.Core.Printing;

namespace ElraTro.Desktop.App.Infrastructure;

/// <summary>
/// Shows a printable document in the in-app preview window, from which it can be printed.
/// </summary>
public sealed class PrintPreviewService
{
    public PrintPreviewService()
    {
        // Each construction replaces Current, so the last instance created is the one the static
        // helpers use.
        Current = this;
    }

    /// <summary>The one service (registered in DI); the static helpers below use it. Null until it has been created.</summary>
    public static PrintPreviewService? Current { get; private set; }

    /// <summary>Previews a file in the in-app preview, or opens it with the shell when the service is not there yet.</summary>
    public static void ShowFile(string title, string htmlFile, PrintProfile? profile = null)
    {
        // Before the service exists, the file goes to the operating system's default handler and
        // the profile is ignored.
        if (Current is not null)
            Current.Show(new PrintJob(title, htmlFile, profile ?? new PrintProfile()), false);
        else
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(htmlFile) { UseShellExecute = true });
    }

    /// <summary>Receives the preview window's messages (text, and whether it is an error).</summary>
    public Action<string, bool>? Report { get; set; }

    /// <summary>With <paramref name="closeAfterPrint"/> the job prints at once and the window closes after.</summary>
    public void Show(PrintJob job, bool closeAfterPrint = false)
    {
        // The preview window must be created on the UI thread.
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            RunPreview(job, closeAfterPrint);
        else
            Avalonia.Threading.Dispatcher.UIThread.Post(() => RunPreview(job, closeAfterPrint));
    }

    private void RunPreview(PrintJob job, bool printNow)
    {
        // The owner may be null, for example outside a classic desktop lifetime; it is passed to
        // Open as it is.
        var owner = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        // Report is read when a message arrives, not when the window is created, so a handler set
        // later still receives it.
        new PrintPreviewWindow(job, printNow, (msg, error) => Report?.Invoke(msg, error)).Open(owner);
    }
}
