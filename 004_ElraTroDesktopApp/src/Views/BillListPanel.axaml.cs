using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

/// <summary>
/// List-based Bill Wise panel: tick the bills you want, Space flips a row,
/// Enter opens one.
///
/// A plain <see cref="ListBox"/> of <see cref="BillListRow"/>s rather than a
/// DataGrid.
/// </summary>
public partial class BillListPanel : UserControl
{
    private BillListViewModel? _vm;

    public BillListPanel()
    {
        InitializeComponent();
        // Tunnel so Space/Enter/Esc reach us even when the focused row, the
        // search box or the list itself eats the event.
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);

        DataContextChanged += (_, _) =>
        {
            // Unhook the old view model before taking the new one, so a replaced context stops
            // driving focus here.
            if (_vm is not null) _vm.PropertyChanged -= OnVmChanged;
            _vm = DataContext as BillListViewModel;
            if (_vm is not null) _vm.PropertyChanged += OnVmChanged;
        };
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Panel just opened → focus the row list so keyboard works the moment
        // the panel is up, no mouse needed.
        if (e.PropertyName == nameof(BillListViewModel.IsOpen) && _vm?.IsOpen == true)
        {
            // Posted at Input priority so focus is set after the open state has been laid out;
            // focusing straight away could target a list that is not yet visible.
            Dispatcher.UIThread.Post(() => this.FindControl<ListBox>("BillRows")?.Focus(), DispatcherPriority.Input);
        }
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Only unmodified keys are routed to the view model, so shortcuts like Ctrl+Space or
        // Shift+Enter keep their normal behaviour. Keys are also ignored while the panel is
        // closed.
        if (_vm is null || !_vm.IsOpen || e.KeyModifiers != KeyModifiers.None) return;
        // Let the date pickers / text box keep their own keys.
        var inEditor = e.Source is TextBox or CalendarDatePicker;
        if (_vm.HandleKey(e.Key, inEditor)) e.Handled = true;
    }

    private void OnRowDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (_vm is null) return;
        // Null opens the highlighted row, which the double-tap has already selected.
        _vm.OpenBill(null);
    }
}
