/*
 * Error builds a fixed-width window with wrapped text, gives it the standard dialog behaviour, and
 * shows it over the main window when one exists.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;

namespace ElraTro.Desktop.App.Views;

/// <summary>Shows a short message in a small window over the main window.</summary>
public static class MessageBoxHelper
{
    public static void Error(string message, string title = "Error")
    {
        // Standard keeps it off the taskbar and lets Escape close it.
        var window = DialogWindows.Standard(new Window
        {
            Title = title,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(16) },
        });
        // With a desktop main window the dialog is modal over it and its task is discarded, so
        // Error returns at once; otherwise it opens as a free window.
        if ((Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow is { } owner)
            _ = window.ShowDialog(owner);
        else
            window.Show();
    }
}
