/*
 * Copies text to the main window's clipboard and returns whether a clipboard could be reached.
 */
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;

namespace ElraTro.Desktop.App.Infrastructure;

public static class ClipboardHelper
{
    public static async Task<bool> SetTextAsync(string? text)
    {
        var clipboard = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow?.Clipboard;
        // Without a classic desktop lifetime or a main window, nothing is copied and the caller
        // gets false.
        if (clipboard is null)
        {
            return false;
        }

        await clipboard.SetTextAsync(text);
        return true;
    }
}
