/*
 * Adds keyboard and mouse shortcuts to the candidates grid so a user can flip the IsPicked flag of
 * the selected LoadSheetCandidateItem. Both handlers are attached once in the constructor, and
 * each reads the grid's current selection as its only input.
 */
using Avalonia.Controls;
using Avalonia.VisualTree;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

public partial class LoadSheetView : UserControl
{
    public LoadSheetView()
    {
        // InitializeComponent must run first so that the named grid exists when FindControl looks
        // for it below.
        InitializeComponent();

        // If no DataGrid named CandidatesGrid is found, neither shortcut is wired up.
        if (this.FindControl<DataGrid>("CandidatesGrid") is { } grid)
        {
            // Space without modifiers toggles Pick on the selected row.
            grid.AddHandler(
                Avalonia.Input.InputElement.KeyDownEvent,
                (_, e) =>
                {
                    if (e.Key == Avalonia.Input.Key.Space && e.KeyModifiers == Avalonia.Input.KeyModifiers.None)
                    {
                        var row = grid.SelectedItem as LoadSheetCandidateItem;
                        if (row is not null)
                        {
                            row.IsPicked = !row.IsPicked;
                            // The handler runs in the tunnel phase, so marking the event handled
                            // stops this Space press from reaching the grid's own key handling;
                            // with no selected candidate, the press passes on unchanged.
                            e.Handled = true;
                        }
                    }
                },
                Avalonia.Interactivity.RoutingStrategies.Tunnel);
            grid.DoubleTapped += (_, e) =>
            {
                // The CheckBox cell toggles Pick by itself; a double-click anywhere
                // else in the row toggles Pick for the selected row.
                if (e.Source is Avalonia.Visual src &&
                    src.FindAncestorOfType<Avalonia.Controls.CheckBox>(true) is not null)
                    return;
                // This acts on the grid's selected item, and a null or non-candidate selection
                // leaves everything unchanged.
                var row = grid.SelectedItem as LoadSheetCandidateItem;
                if (row is not null)
                     row.IsPicked = !row.IsPicked;
            };
        }
    }
}
