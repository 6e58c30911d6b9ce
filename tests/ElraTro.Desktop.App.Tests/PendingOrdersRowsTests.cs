/*
 * Draws the pending sales orders view in a headless window over three new orders and checks that
 * each row has a bound convert button. It then opens one row's dispatch through its button, saves
 * a new delivery status, and looks for that status in the same row.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Enums;
using ElraTro.Desktop.App.ViewModels;
using ElraTro.Desktop.App.Views;

namespace ElraTro.Desktop.App.Tests;

public partial class ScreenJobTests
{
    [AvaloniaFact]
    public async Task Pending_orders_are_drawn_with_their_buttons_and_a_row_opens_its_dispatch()
    {
        var s = await SignedIn();
        Guid[] ids = [await SalesOrder(s, "Rows One", "Rows Fan", 700), await SalesOrder(s, "Rows Two", "Rows Iron", 900), await SalesOrder(s, "Rows Three", "Rows Lamp", 300)];
        var vm = new PendingSalesOrdersViewModel(s.Client, s.Settings);
        var w = new Window { Width = 1366, Height = 800, Content = new PendingSalesOrdersView { DataContext = vm } };
        w.Show();
        await vm.LoadOrdersAsync();
        // Runs the pending UI jobs so the loaded orders are drawn as rows before the tree is
        // searched.
        Dispatcher.UIThread.RunJobs();
        Assert.Null(vm.ErrorMessage);
        // Returns the one control of type T whose data context is the pending order with this id
        // and which passes the extra test; Single fails if the row has none or more than one.
        T Row<T>(Guid id, Func<T, bool> match) where T : Control =>
            w.GetVisualDescendants().OfType<T>().Single(c => (c.DataContext as PendingSalesOrderDto)?.VoucherId == id && match(c));
        Assert.All(ids, id => Assert.NotNull(Row<Button>(id, b => b.Content is "Convert to Invoice").Command));

        var dispatch = Row<Button>(ids[1], b => b.Content is "Dispatch");
        dispatch.Command!.Execute(dispatch.CommandParameter);
        // The dispatch command opens its panel asynchronously, so the test waits on the flag.
        await Until(() => vm.IsDispatchOpen);
        Assert.StartsWith($"Dispatch - {vm.Orders.Single(o => o.VoucherId == ids[1]).VoucherNumber} (Rows Two)", vm.DispatchTitle);
        vm.DispatchStatus = vm.StatusOptions.First(o => o.Value == DeliveryStatus.OutForDelivery);
        await vm.SaveDispatchAsync();
        // Runs the UI jobs so the grid redraws the row with its new status text.
        Dispatcher.UIThread.RunJobs();
        Assert.Contains("Out For Delivery", Row<DataGridRow>(ids[1], _ => true).GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));
    }
}
