using Avalonia.Controls;

namespace ElraTro.Desktop.App.Controls;

/// <summary>
/// Hosts WhatsApp Web inside the app. The page needs an embedded web view (WebView2, a Windows
/// host) that this build does not carry: navigation reports <see cref="Failed"/> and returns false,
/// and <see cref="Web"/> stays null.
/// </summary>
public class WhatsAppWebHost : Decorator
{
    /// <summary>The loaded web view's script access, e.g. to run a script on the open page.</summary>
    public interface IScriptCore
    {
        /// <summary>Runs the script and returns its result JSON-encoded.</summary>
        Task<string> ExecuteScriptAsync(string script);
    }

    /// <summary>Raised when the web view cannot show a page; the argument says why.</summary>
    public event Action<string>? Failed;

    /// <summary>The loaded web view, or null while none is ready.</summary>
    public IScriptCore? Web => null;

    /// <summary>Opens the address; true once the page has loaded.</summary>
    public Task<bool> Navigate(string url)
    {
        Failed?.Invoke("WhatsApp Web cannot open here: " + WebPreviewHost.Unavailable + ".");
        return Task.FromResult(false);
    }
}
