/*
 * Shows a modal dialog where the user picks, for each profile read from an import file, whether to
 * update the local profile of the same name, save a copy under a typed name, or skip it, and
 * returns those picks as decisions. AskAsync builds one row per preview item, each with an action
 * combo and a copy-name box whose visibility follows the combo. The Import handler reads every
 * row, checks the copy names and stores the decisions in a captured variable. Closing the window
 * any other way leaves that variable null, so the caller gets null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ElraTro.Desktop.App.Infrastructure;
using BranoRel.Application.Features.Printing.Portable;

namespace ElraTro.Desktop.App.Views;

/// <summary>
/// The "this file has profiles you don't have" decision screen: for each one in the file, what to do - update the local one of
/// the same name (keeping its defaults, taking the file's design), save it as a copy with a name the user types, or skip it. All
/// on this one screen. The decisions are handed back to be applied.
/// </summary>
public static class ImportProfilesWindow
{
    /// <summary>
    /// Sync and the Import handler read the chosen action by position (0 update, 1 copy, 2 skip),
    /// so reordering this array changes what each choice does.
    /// </summary>
    private static readonly string[] Actions = ["Update the one with this name", "Save as a copy named", "Skip"];

    /// <param name="fileName">The name of the file being imported, shown in the heading.</param>
    /// <param name="items">The profiles in the file, as the preview read them - including whether a local one shares each name.</param>
    public static async Task<List<PrintProfileImportDecision>?> AskAsync(string fileName, IReadOnlyList<PrintProfileImportPreviewItemDto> items)
    {
        // Only a classic desktop lifetime supplies a main window; with any other lifetime, or no
        // application, owner is null.
        var owner = (Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (owner is null)
        {
            // With no owner to centre on, nothing is shown and every item becomes a copy decision
            // with no name.
            return items.Select(i => new PrintProfileImportDecision(i.Index, "copy", null)).ToList();
        }

        // Captured by the Import handler and set only there, so Cancel, Escape or closing the
        // window leaves it null.
        List<PrintProfileImportDecision>? result = null;

        var error = new TextBlock { Foreground = new SolidColorBrush(Color.Parse("#B42318")), TextWrapping = TextWrapping.Wrap, FontSize = 12d };

        var window = new Window
        {
            Title = "Import print profiles",
            Width = 760d,
            SizeToContent = SizeToContent.Height,
            MaxHeight = 720d,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // The returned window is the one the handlers below close and show, so it replaces the
        // original reference.
        window = DialogWindows.Standard(window);

        // Each row's combos need to find each other (the copy's name box switches on only when "copy" is chosen), and the rows
        // are built here first so Import can read their final state.
        var rows = new List<(PrintProfileImportPreviewItemDto Item, ComboBox Action, TextBox CopyName)>();

        var rowsPanel = new StackPanel { Spacing = 6d };
        rowsPanel.Children.Add(Header());
        foreach (PrintProfileImportPreviewItemDto item in items)
        {
            var nameAndType = new StackPanel();
            // An empty name gets a placeholder so the row never shows a blank heading.
            nameAndType.Children.Add(new TextBlock { Text = item.Name.Length == 0 ? "(no name)" : item.Name, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
            nameAndType.Children.Add(new TextBlock
            {
                Text = item.Problem ?? (TypeLabel(item.Type, item.Kind) + (item.Exists ? " · this company has one with this name" : " · new here")),
                FontSize = 11d,
                Foreground = new SolidColorBrush(Color.Parse(item.Problem is not null ? "#B42318" : "#6B7A90")),
                TextWrapping = TextWrapping.Wrap
            });

            var what = new ComboBox { ItemsSource = Actions, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center };
            var copyName = new TextBox { Text = item.CopyName, MaxLength = 200, VerticalAlignment = VerticalAlignment.Center };

            // If Update is chosen where no local profile has this name, setting index 1 raises
            // SelectionChanged again, and that nested Sync call shows the copy-name box.
            void Sync()
            {
                copyName.IsVisible = what.SelectedIndex == 1;
                if (what.SelectedIndex == 0 && !item.Exists)
                {
                    what.SelectedIndex = 1; // updating a name that isn't there is really just a copy under the same name
                }
            }

            // A row with a problem is forced to Skip and its combo is disabled, so the user cannot
            // import it.
            if (item.Problem is not null)
            {
                what.SelectedIndex = 2;
                what.IsEnabled = false;
                copyName.IsVisible = false;
            }
            else
            {
                // Same name already here -> updating it is the default; otherwise keeping it as its own profile is.
                what.SelectedIndex = item.Exists ? 0 : 1;
            }

            // Subscribing before the first Sync makes any correction Sync makes to the initial
            // selection also update the box.
            what.SelectionChanged += (_, _) => Sync();
            Sync();

            // Uses the same column layout as Header so the headings line up with the rows.
            // nameAndType has no column set, so it sits in column 0.
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("230,8,230,8,*") };
            Grid.SetColumn(what, 2);
            Grid.SetColumn(copyName, 4);
            row.Children.Add(nameAndType);
            row.Children.Add(what);
            row.Children.Add(copyName);

            rowsPanel.Children.Add(new Border
            {
                BorderBrush = new SolidColorBrush(Color.Parse("#E5E7EB")),
                BorderThickness = new Thickness(0d, 0d, 0d, 1d),
                Padding = new Thickness(0d, 4d, 0d, 6d),
                Child = row
            });

            rows.Add((item, what, copyName));
        }

        var import = new Button { Content = "Import", Padding = new Thickness(14d, 6d) };
        import.Classes.Add("primary");
        var cancel = new Button { Content = "Cancel   Esc", Padding = new Thickness(14d, 6d) };

        import.Click += (_, _) =>
        {
            var decisions = new List<PrintProfileImportDecision>();
            // The key joins type, kind and the trimmed name, ignoring case. Two "Shop" copies of
            // the same type and kind clash, while "Shop" under two different types does not. Names
            // are checked only against other copies in this dialog.
            var copyNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach ((PrintProfileImportPreviewItemDto item, ComboBox action, TextBox copyName) in rows)
            {
                switch (action.SelectedIndex)
                {
                    case 0:
                        decisions.Add(new PrintProfileImportDecision(item.Index, "replace", null));
                        break;
                    case 1:
                        var typed = (copyName.Text ?? string.Empty).Trim();
                        // A blank or all-space name stops Import at the first such row and focuses
                        // it. Decisions gathered so far are dropped, and the next click starts
                        // again.
                        if (typed.Length == 0)
                        {
                            error.Text = $"Type a name for the copy of \"{item.Name}\".";
                            copyName.Focus();
                            return;
                        }
                        // Add returns false when the key is already in the set, which marks the
                        // second row that uses it.
                        if (!copyNames.Add($"{item.Type}|{item.Kind}|{typed}"))
                        {
                            error.Text = $"Two copies are named \"{typed}\" - give each its own name.";
                            copyName.Focus();
                            return;
                        }
                        decisions.Add(new PrintProfileImportDecision(item.Index, "copy", typed));
                        break;
                    default:
                        decisions.Add(new PrintProfileImportDecision(item.Index, "skip", null));
                        break;
                }
            }

            // All is true on an empty list, so a file with no items also lands here and cannot be
            // imported.
            if (decisions.All(d => d.Action == "skip"))
            {
                error.Text = "Everything is set to Skip - nothing to import.";
                return;
            }

            result = decisions;
            window.Close();
        };
        cancel.Click += (_, _) => window.Close();
        // Escape closes the window the same way Cancel does. Marking the key handled stops other
        // handlers from acting on it.
        window.KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Escape)
            {
                e.Handled = true;
                window.Close();
            }
        };

        var body = new StackPanel { Margin = new Thickness(18d), Spacing = 10d };
        body.Children.Add(new TextBlock { Text = fileName, FontWeight = FontWeight.SemiBold, FontSize = 15d });
        body.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12d,
            Foreground = new SolidColorBrush(Color.Parse("#475467")),
            Text = "Update keeps the profile's name and its defaults (and this company's logo, UPI ID and bank details) and takes the file's design. "
                + "A copy is added under the name you type. Nothing imported becomes a default by itself."
        });
        // Rows scroll once they pass 460 units, so long files stay within the window's 720 maximum
        // height.
        body.Children.Add(new ScrollViewer { MaxHeight = 460d, Content = rowsPanel });
        body.Children.Add(error);
        body.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8d,
            Children = { cancel, import }
        });
        window.Content = body;

        // Waits until the window closes, then returns whatever the Import handler stored, or null.
        await window.ShowDialog(owner);
        return result;
    }

    /// <summary>
    /// Builds the column headings with the same column layout as each row.
    /// </summary>
    private static Control Header()
    {
        TextBlock Col(string s, int col)
        {
            var t = new TextBlock
            {
                Text = s,
                FontSize = 11d,
                FontWeight = FontWeight.SemiBold,
                Foreground = new SolidColorBrush(Color.Parse("#6B7A90")),
            };
            Grid.SetColumn(t, col);
            return t;
        }

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("230,8,230,8,*") };
        grid.Children.Add(Col("PROFILE IN THE FILE", 0));
        grid.Children.Add(Col("WHAT TO DO", 2));
        grid.Children.Add(Col("NAME OF THE COPY", 4));
        return grid;
    }

    /// <summary>
    /// An unknown type falls back on kind. For example, type "x" with kind "BarcodeLabel" gives
    /// "Drawn label design", and any other kind gives "Drawn print layout".
    /// </summary>
    public static string TypeLabel(string type, string kind)
        => type switch
        {
            "invoice-profile" => "Print profile",
            "barcode-label-profile" => "Barcode label profile",
            "barcode-printer-profile" => "Barcode printer / sheet profile",
            "report" => "Report design",
            _ => kind == "BarcodeLabel" ? "Drawn label design" : "Drawn print layout",
        };
}
