using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.LogicalTree;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

public partial class ECompliancePanel : UserControl
{
    /// <summary>
    /// Enter and Esc are handled here for the whole panel, so the view model decides what each key
    /// does and this view only filters.
    /// </summary>
    public ECompliancePanel()
    {
        InitializeComponent();
        // Catch the keys on the way DOWN so they beat the controls that would
        // otherwise eat them first.
        AddHandler(InputElement.KeyDownEvent, OnPreviewKeyDown,
            Avalonia.Interactivity.RoutingStrategies.Tunnel);
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Keys pass through untouched while the panel is closed or has no view model.
        if (DataContext is not EComplianceViewModel vm || !vm.IsOpen)
            return;

        // Plain keys only - leave Ctrl/Alt shortcuts alone.
        if (e.KeyModifiers != KeyModifiers.None)
            return;

        // Don't steal Enter from an open dropdown - it belongs to it.
        if (e.Key == Key.Enter &&
            e.Source is Control c &&
            c.FindLogicalAncestorOfType<ComboBox>(true) is { IsDropDownOpen: true })
            return;

        // Only keys the view model reports as handled are marked, so other keys still reach the
        // focused control.
        if (vm.HandleKey(e.Key))
            e.Handled = true;
    }
}
