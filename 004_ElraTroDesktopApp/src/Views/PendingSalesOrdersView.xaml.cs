/*
 * Turns a double-tap on the pending sales orders grid into the view model's open-voucher command,
 * but only while an order is selected.
 */
using Avalonia.Controls;
using Avalonia.Input;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

public partial class PendingSalesOrdersView : UserControl
{
    private void OnDataGridDoubleTapped(object? sender, TappedEventArgs e)
    {
        // With no bound view model or no selection, the tap does nothing.
        if (DataContext is PendingSalesOrdersViewModel vm && vm.SelectedOrder != null)
        {
            vm.OpenOrderVoucherCommand.Execute(null);
        }
    }
}
