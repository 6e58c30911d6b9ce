/*
 * Opens the voucher for a ledger statement row when the row is tapped or Enter is pressed on it,
 * by passing the row's item to the view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

public partial class LedgerStatementView : UserControl
{
    private void OnRowTapped(object? sender, TappedEventArgs e) => TryOpenVoucher(e.Source);

    private void OnRowKeyDown(object? sender, KeyEventArgs e) { if (e.Key == Key.Enter) TryOpenVoucher(e.Source); }

    private void TryOpenVoucher(object? source)
    {
        if (DataContext is not LedgerStatementViewModel vm) return;
        // The closing balance band opens no voucher.
        for (var el = source as Visual; el != null; el = el.GetVisualParent() as Visual)
        {
            // Climbs from the event source through visual parents to the first element bound to a
            // row item, so a tap on a nested cell still finds its row.
            if (el.DataContext is not LedgerStatementRowItem item) continue;
            if (item.Kind == LedgerStatementRowKind.Closing) return;
            // The returned task is discarded, so the handler returns without awaiting it.
            _ = vm.OpenRowAsync(item);
            return;
        }
    }
}
