/*
 * Opens a voucher when a row in the purchases or sales grid is double-tapped, passing the selected
 * line's voucher number to the view model. Each handler returns silently unless a DataGrid, a
 * selected transaction line and the expected view model are all present.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using ElraTro.Desktop.App.ViewModels;
using BranoRel.Application.Features.Inventory.Dtos;

namespace ElraTro.Desktop.App.Views;

public partial class StockQueryView : UserControl
{
    public StockQueryView()
    {
        InitializeComponent();
    }
    private void OnPurchasesDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (sender is not DataGrid grid) return;

        if (grid.SelectedItem is not StockTransactionLineDto line) return;

        if (DataContext is not StockQueryViewModel vm) return;

        // The returned task is discarded, so the handler returns before the voucher finishes
        // opening.
        _ = vm.OpenVoucherByNumberAsync(line.VoucherNumber);
    }
    private void OnSalesDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (sender is not DataGrid grid) return;

        if (grid.SelectedItem is not StockTransactionLineDto line) return;

        if (DataContext is not StockQueryViewModel vm) return;

        _ = vm.OpenVoucherByNumberAsync(line.VoucherNumber);
    }


}
