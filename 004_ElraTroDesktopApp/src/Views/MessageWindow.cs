/*
 * Shows a fixed-width message box with wrapped text and an OK button, modal over the active
 * desktop window when one exists. Colours come from application resources, with fixed fallbacks.
 */
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Controls.ApplicationLifetimes;

namespace ElraTro.Desktop.App.Views;

public static class MessageWindow
{
    public static async Task ShowAsync(string title, string message)
    {
        // Uses the last active window, else the main window; parent is null outside a classic
        // desktop lifetime or when neither exists.
        var parent = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?
            .Windows.LastOrDefault(x => x.IsActive)
            ?? (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;

        // IsDefault and IsCancel let Enter and Escape both press OK, which closes the window.
        var ok = new Button { Content = "OK", HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true, IsCancel = true };
        ok.Classes.Add("primary");
        var window = new Window
        {
            Title = title,
            Width = 480,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brush("Surface", "#FFFFFF"),
            Content = new StackPanel
            {
                Margin = new Thickness(20, 16),
                Spacing = 14,
                Children =
                {
                    new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Foreground = Brush("Ink", "#0F1E36") },
                    ok
                }
            }
        };
        ok.Click += (_, _) => window.Close();
        // Without a parent the window opens non-modally and the task completes without waiting for
        // it to close.
        if (parent is not null)
            await window.ShowDialog(parent);
        else
            window.Show();
    }

    /// <summary>
    /// Uses the resource under key only if it is an IBrush, otherwise parses the fallback colour.
    /// </summary>
    private static IBrush Brush(string key, string fallback)
    {
        return Application.Current?.TryGetResource(key, null, out var resource) == true && resource is IBrush brush
            ? brush
            : new SolidColorBrush(Color.Parse(fallback));
    }
}
