using Avalonia.Controls;

namespace ElraTro.Desktop.App.Controls;

/// <summary>
/// Shows an HTML print page inside the app and prints it. The page needs an embedded web view
/// (WebView2, a Windows host) that this build does not carry: asked to show a page, the host
/// reports <see cref="Failed"/> and is never ready, so callers fall back to their own messages.
/// </summary>
public class WebPreviewHost : Decorator
{
    public const string Unavailable = "no embedded web view is available on this system";

    /// <summary>Raised when the web view cannot show the page; the argument says why.</summary>
    public event Action<string>? Failed;
    /// <summary>Raised when a shown page has finished loading.</summary>
    public event Action? PageLoaded;

    /// <summary>True once a page is loaded and can be printed.</summary>
    public bool IsReady => false;

    public void Show(string htmlFile) => Failed?.Invoke(Unavailable);

    /// <summary>Opens the system print dialog for the page; false when no page is ready.</summary>
    public bool ShowPrintDialog() => IsReady;

    /// <summary>Waits for the shown page to finish loading; false when it never does.</summary>
    public Task<bool> WhenLoadedAsync() => Task.FromResult(IsReady);

    /// <summary>Prints the page to the named printer; returns the error, or null once printed.</summary>
    public Task<string?> PrintAsync(string printer, int copies, double? widthInches, double? heightInches, double marginInches)
        => Task.FromResult<string?>("The page cannot be printed: " + Unavailable + ".");
}
