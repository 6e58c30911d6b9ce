/*
 * Routes a double-tap on the stock movement grid to the view model, using the title of the tapped
 * column to choose the action. The column is found by matching the tapped cell against each
 * column's rendered content for the selected row.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.App.ViewModels;
using BranoRel.Application.Features.Reports.Dtos;

namespace ElraTro.Desktop.App.Views;

public partial class StockMovementReportView : UserControl
{
    public StockMovementReportView() => InitializeComponent();

    // Double-tap: an Inward cell drills into inward vouchers, an Outward
    // cell into outward vouchers, any other cell opens Stock Query for the item.
    private void OnDataGridDoubleTapped(object? sender, TappedEventArgs e)
    {
        // A tap with no selected StockMovementLineDto row does nothing.
        if (sender is not DataGrid grid || grid.SelectedItem is not StockMovementLineDto row)
        {
            return;
        }

        if (DataContext is not StockMovementReportViewModel vm)
        {
            return;
        }

        // The tap source may be nested inside the cell, so walk up to the enclosing DataGridCell.
        var cell = (e.Source as Visual)?.FindAncestorOfType<DataGridCell>();
        // A null cell or no matching column leaves the title empty, which falls through to Stock
        // Query.
        var column = cell is null
            ? null
            : grid.Columns.FirstOrDefault(c => c.GetCellContent(row) is { } control
                && cell.IsVisualAncestorOf(control));
        var title = column is null ? string.Empty : ErpGrid.GetColumnTitle(column);

        // Inward is tested first, so a title containing both words opens inward vouchers.
        if (title.Contains("Inward", StringComparison.OrdinalIgnoreCase))
        {
            vm.OpenMovementVouchers(row, inward: true);
        }
        else if (title.Contains("Outward", StringComparison.OrdinalIgnoreCase))
        {
            vm.OpenMovementVouchers(row, inward: false);
        }
        else
        {
            vm.OpenStockQueryCommand.Execute(row);
        }
    }
}
