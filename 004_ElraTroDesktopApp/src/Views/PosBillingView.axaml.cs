using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Avalonia.LogicalTree;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

/// <summary>
/// POS billing view — code-behind only handles view concerns: focus management,
/// cart grid column visibility and order, and the tender dialog keys.
///
/// Keys are seen by <c>OnPreviewKeyDown</c> in the tunnel phase, so they reach the
/// view before any control focused inside it (DataGrid, TextBox, etc.) can swallow them.
/// </summary>
public partial class PosBillingView : UserControl
{
    private PosBillingViewModel? _currentVm;

    public PosBillingView()
    {
        InitializeComponent();
        UseBuiltTemplates();
        AttachedToVisualTree += OnAttachedToVisualTree;
        DetachedFromVisualTree += OnDetachedFromVisualTree;
        DataContextChanged += OnDataContextChanged;
        // Tunnel so we see the key before any control focused inside the view (DataGrid,
        // TextBox, etc.) gets a chance to swallow it.
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);

        // F8 / Ctrl+F  → focus the product-search box
        // Ctrl+Enter   → trigger Checkout by running the checkout button's command.
        KeyDown += OnKeyDown;
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        var vm = _currentVm;
        // While the exit confirmation is open this branch is skipped, so its keys fall through to
        // the focused control instead of the bill view handler.
        if (vm != null && vm.IsBillViewOpen && !vm.IsExitConfirmOpen)
        {
            // A/B bill view is up — intercept every key so nothing leaks into the hidden
            // main grid, also while a dialog sits on top of it.
            e.Handled = vm.HandleKey(e.Key, e.KeyModifiers, e.Source is TextBox);
            return;
        }

        // The remaining keys only apply to the tender dialog, without modifiers.
        if (vm == null || !vm.IsTenderDialogOpen || e.KeyModifiers != KeyModifiers.None)
            return;

        // Tender dialog open → vertical payment-method picker: Up/Down move and select.
        // Routed through CreditTenderPicker; when it leaves the key to the focused
        // control, the key is simply left alone to fall through.
        var pick = CreditTenderPicker.HandleKey(e.Key, TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement());
        // LeaveToControl returns without marking the key handled, so Enter and F4 checks below
        // never run for keys the picker gives back.
        if (pick == PickerKey.Handled)
        {
            e.Handled = true;
            return;
        }
        if (pick == PickerKey.LeaveToControl)
            return;

        // Enter pressed while focus is on the Bill# return box or the Exchange# box
        // → open that bill's lookup.
        if (e.Key == Key.Enter
            && e.Source is Control source
            && source.FindAncestorOfType<TextBox>(true) is { Name: "PosReturnBox" or "PosExchangeBox" } box)
        {
            e.Handled = true;
            // The return and exchange boxes are told apart only by their XAML names; renaming
            // either box silently stops Enter from triggering its lookup.
            if (box.Name == "PosReturnBox")
                vm.LookupPosReturnCommand.Execute(null);
            else
                vm.LookupPosExchangeCommand.Execute(null);
            return;
        }

        // Enter or F4 completes the bill. When the key comes from inside a NumericUpDown
        // (e.g. the tender "Paying" box), its typed text is committed into Value first.
        if (e.Key is Key.Enter or Key.F4)
        {
            if (e.Source is Control src
                && src.FindAncestorOfType<NumericUpDown>(true) is { } upDown)
            {
                // Strip ₹ and , from the display text BEFORE parsing —
                // decimal.TryParse fails on '₹100.00' (currency symbol), which
                // would silently leave the tender at 0.
                var raw   = upDown.Text
                    ?.Replace("₹", "")
                    .Replace(",", "")
                    .Trim();
                // Parsing uses the current culture, so the decimal separator follows the machine's
                // regional settings; "1,250.50" becomes "1250.50" before parsing.
                if (raw != null && decimal.TryParse(raw,
                        NumberStyles.Number, CultureInfo.CurrentCulture, out var typed))
                {
                    upDown.Value = typed;
                }
            }
            e.Handled = true;
            // The bill is completed even when the typed text fails to parse; the box then keeps
            // whatever Value it already held.
            vm.CompleteBillAsync();
        }
    }

    /// <summary>
    /// Description textbox: Escape closes the dropdown it sits in and returns focus
    /// to the scan box.
    /// </summary>
    private void OnDescriptionKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
            return;
        if (sender is not Control ctrl)
            return;

        e.Handled = true;

        var popup = ctrl.FindLogicalAncestorOfType<Popup>();
        if (popup != null)
            popup.IsOpen = false;

        FocusScanBox();
    }

    /// <summary>
    /// Apply column visibility to the grid based on current ViewModel state.
    /// Re-runs on each toggle.
    /// </summary>
    private void ApplyColumns()
    {
        if (_currentVm is not { } vm)
            return;

        var grid = this.FindControl<DataGrid>("CartGrid");

        // Helper: find a column by its default header and toggle its visibility.
        void Set(string header, bool visible)
        {
            // The grid is null-checked below before any call to Set, so the null-forgiving
            // operator here relies on that order.
            foreach (var c in grid!.Columns)
            {
                // Matching is by header text, so every column sharing a header gets the same
                // visibility, and a renamed header is no longer toggled.
                if (c.Header is string h && h == header)
                    c.IsVisible = visible;
            }
        }

        if (grid == null) return;
        Set("Description",   vm.ShowDescriptionColumn);
        Set("Barcode",       vm.ShowBarcodeColumn);
        Set("HSN",           vm.ShowHsnColumn);
        Set("MRP",           vm.ShowMrpColumn);
        Set("Unit",          vm.ShowUnitColumn);
        Set("Rate",          vm.ShowRateColumn);
        Set("Disc %",        vm.ShowDiscountColumn);
        Set("GST %",         vm.ShowGstColumn);
        Set("Stock",         vm.ShowStockColumn);
        Set("Incl. rate",    vm.ShowInclusiveRateColumn);
        Set("Disc ₹",        vm.ShowDiscountValueColumn);
        Set("Taxable",       vm.ShowTaxableColumn);
        Set("GST ₹",         vm.ShowTaxAmountColumn);
        Set("Amount",        vm.ShowAmountColumn);
    }

    /// <summary>
    /// Rebuild the grid's column display order from the ViewModel's persisted list.
    /// </summary>
    private void ApplyColumnOrder()
    {
        if (_currentVm is not { } vm) return;
        var grid = this.FindControl<DataGrid>("CartGrid");
        if (grid == null) return;

        // Build a snapshot of columns by their header text (the stable identifier).
        // Columns whose header is not a string are skipped.
        var byHeader = grid.Columns
            .Where(c => c.Header is string)
            .GroupBy(c => (string)c.Header!)
            .ToDictionary(g => g.Key, g => g.First());

        // Build the desired display order: the Item column always first, then the persisted order.
        var ordered = new System.Collections.Generic.List<DataGridColumn>();
        if (byHeader.TryGetValue("Item", out var srCol))
            ordered.Add(srCol);

        foreach (var entry in vm.ColumnOrder)
        {
            // Unknown headers in the saved order are ignored, and the Contains check keeps Item
            // and repeated entries from being placed twice.
            if (byHeader.TryGetValue(entry.Header, out var col) && !ordered.Contains(col))
                ordered.Add(col);
        }

        // Append any columns that the DataGrid has but the persisted list didn't know
        // about (e.g. after an app update adds a new grid column without re-seeding).
        foreach (var c in grid.Columns)
        {
            if (!ordered.Contains(c))
                ordered.Add(c);
        }

        // Every column gets a distinct index from 0 upward; with Item, Rate and one unlisted
        // column the result is 0, 1, 2.
        for (int i = 0; i < ordered.Count; i++)
            ordered[i].DisplayIndex = i;
    }

    private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        FocusScanBox();
    }

    private void OnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // Clear suggestions and close open panels when the billing view goes away
        // (e.g. user goes back to the menu), and unhook from the ViewModel.
        if (_currentVm != null)
        {
            // Panels and suggestions are cleared before unhooking so no stale dropdown remains
            // when the view is shown again.
            _currentVm.ClearSuggestions();
            _currentVm.ClosePanels();
            _currentVm.PropertyChanged -= OnViewModelPropertyChanged;
            _currentVm.ColumnOrderChanged -= OnColumnOrderChanged;
            _currentVm = null;
        }
    }

    private void OnColumnOrderChanged()
    {
        // Defer the reorder until the grid's own processing has finished.
        Avalonia.Threading.Dispatcher.UIThread.Post(ApplyColumnOrder,
            Avalonia.Threading.DispatcherPriority.Loaded);
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Unhook old VM before re-attaching (DataContext can change reference,
        // not just transition null↔non-null).
        if (_currentVm != null)
        {
            // Both handlers are removed before switching, otherwise the old view model would keep
            // driving this view and keep it reachable.
            _currentVm.PropertyChanged -= OnViewModelPropertyChanged;
            _currentVm.ColumnOrderChanged -= OnColumnOrderChanged;
            _currentVm = null;
        }

        if (DataContext is PosBillingViewModel vm)
        {
            _currentVm = vm;
            vm.PropertyChanged += OnViewModelPropertyChanged;
            vm.ColumnOrderChanged += OnColumnOrderChanged;

            // Apply column visibility + column order after DataGrid is built.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                ApplyColumns();
                ApplyColumnOrder();
            }, Avalonia.Threading.DispatcherPriority.Loaded);
        }
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        var vm = _currentVm;
        if (vm == null) return;

        // When any Show*Column flag flips, re-apply column visibility. Property names are
        // e.g. "ShowMrpColumn", "ShowRateColumn".
        if (e.PropertyName is { } n && n.StartsWith("Show", StringComparison.Ordinal)
                                   && n.EndsWith("Column", StringComparison.Ordinal))
        {
            ApplyColumns();
            return;
        }

        // Focus changes are skipped while detached, since there is no top level to hold focus.
        if (VisualRoot is null)
            return;

        // Focus management for each dialog open/close.
        switch (e.PropertyName)
        {
            case nameof(vm.IsTenderDialogOpen):
            case nameof(vm.IsLookupOpen):
            case nameof(vm.IsHeldOpen):
            case nameof(vm.IsSettingsOpen):
            case nameof(vm.IsHelpOpen):
                // Only the property that just turned true receives focus; a dialog closing while
                // another stays open leaves focus where it is.
                if (vm.IsTenderDialogOpen && e.PropertyName == nameof(vm.IsTenderDialogOpen))
                {
                    // Input priority lets the dialog's controls appear before focus is moved into
                    // them.
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        // Focus the cash-given NumericUpDown.
                        var upDown = this.FindControl<NumericUpDown>("CashGivenBox");
                        upDown?.Focus();
                        // SelectAll on the inner TextBox if available.
                        var tb = upDown?.FindDescendantOfType<TextBox>();
                        // Selecting all text lets the cashier type an amount over the prefilled
                        // value.
                        tb?.SelectAll();
                    }, Avalonia.Threading.DispatcherPriority.Input);
                }
                else if (vm.IsLookupOpen && e.PropertyName == nameof(vm.IsLookupOpen))
                {
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        var searchBox = this.FindControl<TextBox>("LookupSearchBox");
                        searchBox?.Focus();
                        if (searchBox != null)
                        {
                            // The caret goes to the end so typing continues any existing search
                            // text.
                            searchBox.CaretIndex = searchBox.Text?.Length ?? 0;
                        }
                    }, Avalonia.Threading.DispatcherPriority.Input);
                }
                else if (!vm.IsTenderDialogOpen && !vm.IsLookupOpen
                         && !vm.IsHeldOpen && !vm.IsSettingsOpen && !vm.IsHelpOpen)
                {
                    // All panels closed — return focus to scan box.
                    FocusScanBox();
                }
                break;
        }
    }

    private void FocusScanBox()
    {
        if (VisualRoot is null)
            return;

        // Background priority runs after pending input and layout, so a just-closed panel cannot
        // take focus back.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // Re-check on the UI thread to ensure we are still attached.
            if (VisualRoot is null)
                return;

            var box = this.FindControl<TextBox>("ScanBox");
            box?.Focus();
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    private void OnLookupDoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        if (DataContext is PosBillingViewModel vm)
            vm.PickLookupItem(vm.SelectedLookupItem);
    }

    private void OnSuggestionDoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        if (DataContext is PosBillingViewModel vm
            && vm.SelectedScanSuggestion != null)
        {
            vm.PickScanSuggestion(vm.SelectedScanSuggestion);
            FocusScanBox();
        }
    }

    private void OnSuggestionTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        // A single tap picks the suggestion as well, so the double-tap handler repeats the same
        // pick.
        if (DataContext is PosBillingViewModel vm
            && vm.SelectedScanSuggestion != null)
        {
            vm.PickScanSuggestion(vm.SelectedScanSuggestion);
            FocusScanBox();
        }
    }

}
