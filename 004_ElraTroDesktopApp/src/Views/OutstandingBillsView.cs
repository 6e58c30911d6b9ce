/*
 * Code-behind for a bills grid view: a double tap sends the grid's selected bill to the view
 * model's ledger command.
 */
using Avalonia.Input;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

public partial class OutstandingBillsView : Avalonia.Controls.UserControl
{
    public OutstandingBillsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Does nothing unless the sender is a DataGrid, its selection is a bill item and the
    /// DataContext is the matching view model.
    /// </summary>
    private void OnDataGridDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (sender is Avalonia.Controls.DataGrid dataGrid)
        {
            // Reads the grid's current selection, not the tapped row itself.
            if (dataGrid.SelectedItem is OutstandingBillDisplayItem bill)
            {
                if (DataContext is OutstandingBillsViewModel vm)
                {
                    // Open specific party ledger statement
                    vm.OpenLedgerCommand.Execute(bill);
                }
            }
        }
    }
}
