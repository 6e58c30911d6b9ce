/*
 * Double-taps on the purchases and sales grids open the source voucher of the selected line. Both
 * handlers do the same thing: if the data context is a view-model host, they pass the selected
 * voucher line's source id to the host.
 */
using Avalonia.Controls;
using Avalonia.Input;
using ElraTro.Desktop.App.ViewModels;
using ElraTro.Desktop.App.ViewModels.Reports;

namespace ElraTro.Desktop.App.Views;

public partial class StockQueryView : UserControl
{
    private void OnPurchasesDoubleTapped(object? sender, TappedEventArgs e)
    {
        // If any check fails, nothing happens: the data context is not a host, the sender is not
        // an ErpGrid, or no voucher line is selected.
        if (DataContext is IViewModelHost h
            && sender is ElraTro.Desktop.App.Controls.ErpGrid grid
            && grid.SelectedGridItem is StockQueryVoucherLine line)
            h.OpenVoucherSource(line.SourceVoucherId);
    }

    /// <summary>
    /// Works the same way as the purchases handler.
    /// </summary>
    private void OnSalesDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is IViewModelHost h
            && sender is ElraTro.Desktop.App.Controls.ErpGrid grid
            && grid.SelectedGridItem is StockQueryVoucherLine line)
            h.OpenVoucherSource(line.SourceVoucherId);
    }
}
