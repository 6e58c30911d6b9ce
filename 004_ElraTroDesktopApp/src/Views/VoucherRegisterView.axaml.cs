/*
 * Code-behind for a voucher register screen with two ErpGrid tables: a monthly summary and a
 * voucher detail list. The constructor gives template columns their cell builders by column title,
 * records each column's loaded visibility, and follows the view model's property changes. When a
 * grid id or a relevant flag changes, ApplyColumnRules resets columns to those recorded values and
 * calls RestoreGridLayout under the new id. It then hides any column the current flags exclude.
 * Enter or a double-tap on a row runs the view model's open-month or open-voucher command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.App.ViewModels;
using System.ComponentModel;

namespace ElraTro.Desktop.App.Views;

public partial class VoucherRegisterView : UserControl
{
    /// <summary>
    /// Visibility each column had when loaded, keyed by column instance; TryAdd keeps the first
    /// value seen.
    /// </summary>
    private readonly Dictionary<DataGridColumn, bool> _defaults = new();
    private VoucherRegisterViewModel? _vm;
    /// <summary>
    /// Flags the detail layout was last restored under; null before the first pass, so that pass
    /// always restores.
    /// </summary>
    private (bool, bool, bool)? _detailFlags;
    private (bool, bool)? _monthFlags;
    public VoucherRegisterView()
    {
        InitializeComponent();
        // The register type picker shows each category with spaced words ("POS Invoice").
        if (this.FindControl<ComboBox>("CategoryPicker") is { } picker)
            picker.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildKindCell());
        // Titles not matched return null, so those columns keep their XAML cell template.
        UseCellBuilders("MonthGrid", t => t switch
        {
            "Month" => BuildDateCell, "Vouchers" => BuildCountText, "Taxable Value" => BuildTaxableCell,
            "Tax (GST)" => BuildTaxCell, "Amount" => BuildGrossCell, "Balance Pending" => BuildBalanceCell, _ => null
        });
        UseCellBuilders("VoucherDetailGrid", t => t switch
        {
            "Amount" => BuildAmountCell, "Balance" => BuildBoldBalanceCell, "Status" => BuildPaymentStatusCell, _ => null
        });
        // Runs right after InitializeComponent, before any rule pass can hide columns, so the
        // recorded values are the loaded ones.
        CaptureDefaults();
        DataContextChanged += (_, _) =>
        {
            // Detach from the previous view model so a replaced one no longer queues rule passes.
            if (_vm != null) _vm.PropertyChanged -= OnVmChanged;
            _vm = DataContext as VoucherRegisterViewModel;
            if (_vm != null) _vm.PropertyChanged += OnVmChanged;
            ApplyColumnRules();
        };
        // Posted rather than run inline, so the pass happens once the dispatcher reaches
        // background priority.
        AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(ApplyColumnRules, DispatcherPriority.Background);
        var months = this.FindControl<DataGrid>("MonthGrid");
        // Tunnel routing lets this handler see Return before the grid's own key handling; setting
        // Handled stops it going further.
        months?.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Return && months.SelectedItem is RegisterMonthRow r
                && DataContext is VoucherRegisterViewModel vm)
            { vm.OpenMonthCommand.Execute(r); e.Handled = true; }
        }, RoutingStrategies.Tunnel);
    }

    /// <summary>Gives a grid's template columns the cell their header names.</summary>
    private void UseCellBuilders(string grid, Func<string, Func<TextBlock>?> builder)
    {
        // A missing grid yields an empty sequence, so nothing is assigned.
        foreach (var col in this.FindControl<ErpGrid>(grid)?.Columns.OfType<DataGridTemplateColumn>() ?? [])
            if (builder(ErpGrid.GetColumnTitle(col)) is { } build)
                col.CellTemplate = new FuncDataTemplate<object>((_, _) => build());
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Changes to any other property name are ignored.
        if (e.PropertyName is "DetailGridId" or "MonthGridId" or "ShowProfit" or "HasBillDetail" or "HasPayment")
            Dispatcher.UIThread.Post(ApplyColumnRules, DispatcherPriority.Background);
    }

    private void ApplyColumnRules()
    {
        var vm = _vm;
        if (vm == null) return;
        var detail = this.FindControl<ErpGrid>("VoucherDetailGrid");
        if (detail != null)
        {
            var df = (vm.ShowProfit, vm.ShowSalesmanRoute, vm.HasPayment);
            // Resetting before restoring lets columns hidden under the old flags reappear; e.g.
            // ShowProfit going from false to true changes df, so "Gross Profit" returns to its
            // recorded visibility.
            if (detail.GridId != vm.DetailGridId || _detailFlags != df) { ResetToDefaults(detail); detail.GridId = vm.DetailGridId; detail.RestoreGridLayout(); _detailFlags = df; }
            foreach (var col in detail.Columns)
            {
                var t = ErpGrid.GetColumnTitle(col);
                bool hide = (t == "Gross Profit" || t == "GP %") && !vm.ShowProfit
                         || (t == "Salesman" || t == "Route") && !vm.ShowSalesmanRoute
                         || (t == "Paid" || t == "Balance" || t == "Status") && !vm.HasPayment;
                // Columns are only hidden here, never shown; showing them again relies on the
                // reset in the restore branch.
                if (hide) col.IsVisible = false;
            }
        }
        var months = this.FindControl<ErpGrid>("MonthGrid");
        if (months != null)
        {
            var mf = (vm.HasBillDetail, vm.HasPayment);
            if (months.GridId != vm.MonthGridId || _monthFlags != mf)
            {
                ResetToDefaults(months);
                months.GridId = vm.MonthGridId;
                months.RestoreGridLayout();
                _monthFlags = mf;
            }
            foreach (var col in months.Columns)
            {
                var t = ErpGrid.GetColumnTitle(col);
                // StartsWith also matches titles with suffixes, such as "Tax (GST)".
                if (t.StartsWith("Taxable Value") || t.StartsWith("Tax (")) { if (!vm.HasBillDetail) col.IsVisible = false; }
                if (t.StartsWith("Balance Pending")) { if (!vm.HasPayment) col.IsVisible = false; }
            }
        }
    }
    /// <summary>
    /// Columns absent from the recorded values are left as they are.
    /// </summary>
    private void ResetToDefaults(ErpGrid grid)
    {
        foreach (var col in grid.Columns)
            if (_defaults.TryGetValue(col, out var def)) col.IsVisible = def;
    }
    private void CaptureDefaults()
    {
        // Only these two grids are recorded; ApplyColumnRules resets exactly these.
        foreach (var id in new[] { "VoucherDetailGrid", "MonthGrid" })
        {
            var g = this.FindControl<ErpGrid>(id);
            if (g == null) continue;
            foreach (var col in g.Columns)
                _defaults.TryAdd(col, col.IsVisible);
        }
    }

    /// <summary>
    /// Same action as pressing Enter in the month grid.
    /// </summary>
    private void OnMonthDoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        if (sender is Avalonia.Controls.DataGrid dg && dg.SelectedItem is RegisterMonthRow r
            && DataContext is VoucherRegisterViewModel vm)
            vm.OpenMonthCommand.Execute(r);
    }

    /// <summary>
    /// Opens the selected voucher row; clicks on other row types do nothing.
    /// </summary>
    private void OnDataGridDoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        if (sender is Avalonia.Controls.DataGrid dg && dg.SelectedItem is VoucherRegisterRowItem r
            && DataContext is VoucherRegisterViewModel vm)
            vm.OpenVoucherCommand.Execute(r);
    }
}
