using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.SystemUpdates.Release;

namespace ElraTro.Desktop.App.Views;

/// <summary>
/// Shown once after the program is updated — and available any time from the menu — so nobody has to guess what is
/// new. "Last version used on this PC" lives in the settings store, so it survives the very update it reports on.
/// </summary>
public static class WhatsNewWindow
{
    public const string LastSeenKey = "App.LastSeenVersion";

    /// <summary>Call once at startup with the running version; only shows when it differs from the one last recorded.</summary>
    public static async System.Threading.Tasks.Task ShowIfUpdatedAsync(Window owner, ISettingsStore settings, string currentVersion)
    {
        string? lastSeen = settings.Get<string>(LastSeenKey, null);
        // Writing before any check means a downgrade, a first run or a missing owner still records
        // the running version, so the dialog appears at most once per version change.
        settings.Set(LastSeenKey, currentVersion);                          // record it either way so we don't ask next launch

        // A blank stored value counts as a first run. Equal or older stored versions show nothing,
        // so only a move to a newer version opens the dialog.
        if (string.IsNullOrWhiteSpace(lastSeen) || ReleaseNotes.CompareVersions(lastSeen, currentVersion) >= 0)
            return;                                                        // first run, or nothing newer to report

        var notes = ReleaseNotes.Between(lastSeen, currentVersion);
        // The owner is checked after the version has been saved, so a start with no window still
        // uses up this update's notice.
        if (notes.Count == 0 || owner == null) return;                     // no notes for that range, or nothing to show the dialog over

        await Build($"What's new in ElraTro {currentVersion}",
                    $"This PC was last used with version {lastSeen}. Here is what changed since then.", notes)
            .ShowDialog(owner);
    }

    /// <summary>Opened from the menu — shows the most recent notes whatever the current version is.</summary>
    public static System.Threading.Tasks.Task ShowAsync(Window owner, string version)
    {
        // A null lower bound asks for every note up to this version.
        var notes = ReleaseNotes.Between(null, version);
        // Takes the first entry of ReleaseNotes.All, so that list's order decides which notes are
        // shown.
        if (notes.Count == 0) notes = ReleaseNotes.All.Take(1).ToList();    // unknown build: fall back to the latest entry

        return Build($"What's new in ElraTro {version}", intro: null, notes).ShowDialog(owner);
    }

    /// <summary>
    /// Notes are separated by a blank line. Each starts with a "Version · date · title" line,
    /// followed by one bullet line per highlight.
    /// </summary>
    public static string Text(IEnumerable<ReleaseNote> notes)
        => string.Join("\n\n", notes.Select(n => $"Version {n.Version} · {n.Date:dd MMM yyyy} · {n.Title}\n" + string.Join("\n", n.Highlights.Select(h => "•  " + h))));

    private static Window Build(string title, string? intro, IReadOnlyList<ReleaseNote> notes)
    {
        // CenterOwner only takes effect when shown with ShowDialog(owner).
        var window = new Window { Title = "What's new", Width = 640, Height = 560, CanResize = true, WindowStartupLocation = WindowStartupLocation.CenterOwner };

        var content = new StackPanel { Spacing = 14 };
        foreach (var n in notes)
        {
            var block = new StackPanel { Spacing = 4 };
            block.Children.Add(new TextBlock { Text = "Version " + n.Version, FontSize = 15, FontWeight = FontWeight.SemiBold });
            block.Children.Add(new TextBlock { Text = $"{n.Date:dd MMM yyyy} · {n.Title}", Foreground = new SolidColorBrush(Color.Parse("#6B7A90")) });
            foreach (var h in n.Highlights)
                block.Children.Add(new TextBlock { Text = "•  " + h, TextWrapping = TextWrapping.Wrap, Margin = new Avalonia.Thickness(4, 0, 0, 0) });
            content.Children.Add(block);
        }

        Button ok = new() { Content = "Got it", Padding = new Avalonia.Thickness(16, 6), HorizontalAlignment = HorizontalAlignment.Right };
        ok.Classes.Add("primary");
        ok.Click += (_, _) => window.Close();

        DockPanel root = new() { Margin = new Avalonia.Thickness(20) };
        StackPanel header = new() { Spacing = 4, Margin = new Avalonia.Thickness(0, 0, 0, 12) };
        header.Children.Add(new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap });
        if (intro != null) header.Children.Add(new TextBlock { Text = intro, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.Parse("#46566E")) });
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(ok, Dock.Bottom);
        ok.Margin = new Avalonia.Thickness(0, 12, 0, 0);
        root.Children.Add(header);
        root.Children.Add(ok);
        // Added last so the DockPanel's last-child fill gives the notes all space left between
        // header and button, and long lists scroll instead of pushing the button off the window.
        root.Children.Add(new ScrollViewer { Content = content });

        window.Content = root;
        return window;
    }
}
