/*
 * Code-behind for an Avalonia view whose double-tap handler runs the view model's edit command
 * with a null parameter.
 */
using Avalonia.Controls;
using Avalonia.Input;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

public partial class DayBookView : UserControl
{
    public DayBookView()
    {
        InitializeComponent();
    }

    private void OnDataGridDoubleTapped(object? sender, TappedEventArgs e)
    {
        // The tap is ignored unless the DataContext is a DayBookViewModel with a voucher selected.
        if (DataContext is DayBookViewModel vm
            && vm.SelectedVoucher is not null)
            vm.EditSelectedVoucherCommand.Execute(null);
    }
}
