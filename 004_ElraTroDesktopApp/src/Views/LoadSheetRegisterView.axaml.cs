/*
 * Wires the sheets grid so that a double-click, or a plain Enter with a sheet selected, runs the
 * view model's open-sheet command.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

// Load-sheet register: sheets filtered by date, status and search text.
// Double-click / Enter opens the selection.
public partial class LoadSheetRegisterView : UserControl
{
    public LoadSheetRegisterView()
    {
        this.InitializeComponent();

        // If no control named SheetsGrid is found, the pattern fails and no handlers are attached.
        if (this.FindControl<global::Avalonia.Controls.Control>("SheetsGrid") is { } list)
        {
            list.DoubleTapped += (_, _) => (DataContext as LoadSheetRegisterViewModel)?.OpenSheetCommand.Execute(null);
            // Tunnel routing sees Enter on its way down, before the grid's own key handling can
            // consume it.
            list.AddHandler(InputElement.KeyDownEvent, (_, e) =>
            {
                if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None
                    && DataContext is LoadSheetRegisterViewModel vm && vm.SelectedSheet != null)
                {
                    // Marking the key handled stops the grid from also acting on this Enter.
                    e.Handled = true;
                    vm.OpenSheetCommand.Execute(null);
                }
            }, RoutingStrategies.Tunnel);
        }
    }
}
