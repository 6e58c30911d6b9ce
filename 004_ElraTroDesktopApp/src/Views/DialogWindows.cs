using Avalonia.Controls;
using Avalonia.Input;

namespace ElraTro.Desktop.App.Views;

/// <summary>The common make-up of the app's small dialog windows.</summary>
public static class DialogWindows
{
    /// <summary>Keeps the dialog off the taskbar and lets Escape close it; returns the same window.</summary>
    public static T Standard<T>(T window) where T : Window
    {
        window.ShowInTaskbar = false;
        window.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && !e.Handled)
            {
                e.Handled = true;
                window.Close();
            }
        };
        return window;
    }
}
