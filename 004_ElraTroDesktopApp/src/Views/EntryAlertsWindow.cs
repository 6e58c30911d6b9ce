using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using BranoRel.Application.Features.EntryAlerts;

namespace ElraTro.Desktop.App.Views;

/// <summary>
/// The pre-save guard. Whether a bill's cost / rate / discount trips a threshold the user
/// asked for is only knowable now, at the point of save. So it's shown as a modal window
/// that lists every finding. Default answer is "go back": Esc and closing the window both
/// say no, and Save is the choice you have to opt into.
/// </summary>
public static class EntryAlertsWindow
{
    /// <summary>
    /// Returns true to mean go ahead and save. This includes the cases where nothing is shown at
    /// all: no alerts, or no desktop main window.
    /// </summary>
    public static async Task<bool> AskAsync(IReadOnlyList<EntryAlert> alerts)
    {
        var owner = (Avalonia.Application.Current?.ApplicationLifetime
            as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        // No owner window means there's nothing to be modal against, so nothing to show.
        if (owner == null || alerts.Count == 0) return true;

        // Only the Save anyway handler sets this, so closing by Esc, the Go back button or the
        // title bar all leave it false and the caller does not save.
        var save = false;

        var window = new Window
        {
            Title = "Please check before saving",
            Width = 620,
            SizeToContent = SizeToContent.Height,
            MaxHeight = 640,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        var list = new StackPanel { Spacing = 8 };
        foreach (var alert in alerts)
        {
            list.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.Parse("#FFF7E6")),
                BorderBrush = new SolidColorBrush(Color.Parse("#F5C46B")),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 6),
                Child = new TextBlock
                {
                    Text = (alert.LineIndex is int line ? $"Line {line + 1}: " : "") + alert.Message,
                    TextWrapping = TextWrapping.Wrap
                }
            });
        }

        var back = new Button { Content = "Go back and correct   Esc", Padding = new Thickness(14, 6) };
        back.Classes.Add("primary");
        back.Click += (_, _) => window.Close();

        var saveAnyway = new Button { Content = "Save anyway", Padding = new Thickness(14, 6) };
        saveAnyway.Click += (_, _) => { save = true; window.Close(); };

        // Save anyway is added first so the default Go back button sits at the far right.
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0),
            Children = { saveAnyway, back }
        };

        var inner = new StackPanel { Margin = new Thickness(20) };
        inner.Children.Add(new TextBlock
        {
            Text = $"{alerts.Count} thing(s) on this bill need a look",
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 0, 0, 10)
        });
        // The bill can be longer than the window, so the list scrolls instead of running off
        // the bottom.
        inner.Children.Add(new ScrollViewer { Content = list, MaxHeight = 440 });
        inner.Children.Add(new TextBlock
        {
            Text = "These alerts are switched on in Settings › Purchase Configuration / Sales Configuration.",
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.Parse("#6B7A90")),
            Margin = new Thickness(0, 10, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });
        inner.Children.Add(row);
        window.Content = inner;

        window.KeyDown += (_, e) =>
        {
            // Marking Esc handled stops it from also reaching other key handlers.
            if (e.Key == Key.Escape) { window.Close(); e.Handled = true; }
        };
        // Focus lands on the safe button, so a reflex Enter goes back rather than saving.
        window.Opened += (_, _) => back.Focus();

        // ShowDialog completes only once the window has closed, so save already holds the final
        // answer when it is returned.
        await window.ShowDialog(owner);
        return save;
    }
}
