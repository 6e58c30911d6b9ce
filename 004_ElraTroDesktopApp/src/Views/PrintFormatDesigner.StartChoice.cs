/*
 * Shows a modal picker that lets the user choose one StartChoice and returns it, or null if the
 * window closes without a choice. AskAsync builds the window: the intro, one button per blank
 * choice, and a search box above a scrollable list of the ready-made choices. The local Refill
 * rebuilds that list from the search text on every edit, inserting a heading whenever the group
 * changes. Every choice button sets the captured chosen variable and then closes the window, and
 * AskAsync returns that value once ShowDialog completes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ElraTro.Desktop.App.Infrastructure;
using ElraTro.Desktop.Core.Printing;

namespace ElraTro.Desktop.App.Views;

/// <summary>A start option of the template designer: a ready-made form or a blank sheet.</summary>
public sealed record StartChoice(string Name, string Description, string Group, System.Action Pick);

/// <summary>
/// The template designer's start-from picker: plain blank sheets first, then a search box
/// over the ready-made ones, grouped under headings. Each choice is a button with its
/// description as tooltip. Picking one returns it and closes the window; Cancel returns nothing.
/// </summary>
public static class StartPickerWindow
{
    /// <summary>
    /// A new brush is created on every read, so each control gets its own instance.
    /// </summary>
    private static IBrush Muted => new SolidColorBrush(Color.Parse("#6B7A90"));

    public static async Task<StartChoice?> AskAsync(
        Window owner, string title, string intro,
        IReadOnlyList<StartChoice> blanks,
        string readyCaption, IReadOnlyList<StartChoice> ready,
        string? searchHint = null)
    {
        // Stays null unless a choice button is clicked, so Cancel or any other way of closing
        // yields null.
        StartChoice? chosen = null;
        var window = DialogWindows.Standard(new Window
        {
            Title = title,
            Width = 600,
            Height = 640,
            MinWidth = 460,
            MinHeight = 360,
            CanResize = true,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        });

        var body = new StackPanel { Spacing = 8 };
        body.Children.Add(new TextBlock { Text = intro, Foreground = Muted, TextWrapping = TextWrapping.Wrap });

        foreach (var b in blanks)
            body.Children.Add(Button(b, primary: blanks.Count == 1));

        var search = new TextBox { Watermark = searchHint ?? "Search the ready-made ones (e.g. a4 gst, 50x25, cash book)" };
        body.Children.Add(new TextBlock
        {
            Text = readyCaption, FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = Muted,
            Margin = new Thickness(0, 6, 0, 0),
        });
        body.Children.Add(search);
        var list = new StackPanel { Spacing = 6 };
        var none = new TextBlock { Text = "Nothing matches - try fewer words.", Foreground = Muted, IsVisible = false };

        void Refill()
        {
            list.Children.Clear();
            // Holds the last heading written, so a heading appears only when the group differs
            // from the previous shown item.
            string? group = null;
            var shown = 0;
            foreach (var c in ready.Where(c => ChoiceFilter.Matches(search.Text, c.Name, c.Description, c.Group)))
            {
                // Items with a blank group leave the current heading in place. With groups A,
                // blank, A, only one A heading appears and the blank item sits under it. With A,
                // B, A, the A heading appears twice, because headings follow the order of the
                // items.
                if (!string.IsNullOrWhiteSpace(c.Group) && c.Group != group)
                {
                    group = c.Group;
                    list.Children.Add(new TextBlock
                    {
                        Text = group.ToUpperInvariant(), FontSize = 10.5, FontWeight = FontWeight.SemiBold,
                        Foreground = Muted, Margin = new Thickness(0, 6, 0, 0),
                    });
                }
                list.Children.Add(Button(c, false));
                shown++;
            }
            // The empty-result message shows only when the filter hides every ready-made choice.
            none.IsVisible = shown == 0;
        }
        search.TextChanged += (_, _) => Refill();
        // Fills the list once before any typing, using the initial search text.
        Refill();

        var cancel = new Button { Content = "Cancel", HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(14, 5) };
        ToolTip.SetTip(cancel, "Close without changing anything (Esc)");
        cancel.Click += (_, _) => window.Close();

        var layout = new DockPanel { Margin = new Thickness(18), LastChildFill = true };
        DockPanel.SetDock(body, Dock.Top);
        DockPanel.SetDock(cancel, Dock.Bottom);
        cancel.Margin = new Thickness(0, 12, 0, 0);
        layout.Children.Add(body);
        layout.Children.Add(cancel);
        // This child is added last and LastChildFill is set, so the scroll viewer takes the space
        // between the top body and the bottom Cancel button.
        layout.Children.Add(new ScrollViewer
        {
            Margin = new Thickness(0, 8, 0, 0),
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = new StackPanel { Spacing = 6, Children = { none, list } },
        });
        window.Content = layout;

        // This local function captures window and chosen, which is why Refill can call it before
        // this point in the text.
        Button Button(StartChoice c, bool primary)
        {
            var b = new Button
            {
                Content = new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Text = c.Name, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
                        new TextBlock { Text = c.Description, FontSize = 11, Foreground = Muted, TextWrapping = TextWrapping.Wrap },
                    },
                },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(10, 6),
            };
            if (primary) b.Classes.Add("primary");
            ToolTip.SetTip(b, c.Description);
            // chosen is set before Close, so its value is in place when the awaited ShowDialog
            // returns.
            b.Click += (_, _) => { chosen = c; window.Close(); };
            return b;
        }

        // Focus goes to the search box on open, so typing filters the list straight away.
        window.Opened += (_, _) => search.Focus();
        await window.ShowDialog(owner);
        return chosen;
    }
}
