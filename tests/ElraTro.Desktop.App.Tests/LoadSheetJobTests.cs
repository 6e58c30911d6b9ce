/*
 * Drives the load-sheet screen's view model against a signed-in company. Sales orders made through
 * shared helpers become candidates, and a ticked candidate is saved onto a sheet. The sheet then
 * moves from draft to dispatched, after which the collect command raises its receipt event. One
 * test draws the view in a headless window to check the cross button on each picked row. Another
 * adds a vehicle and a driver through the dispatch API, then finds the saved sheet by its vehicle
 * in the register view model.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BranoRel.Application.Features.Dispatch;
using ElraTro.Desktop.App.ViewModels;
using ElraTro.Desktop.App.Views;
using ElraTro.Desktop.Client;

namespace ElraTro.Desktop.App.Tests;

public partial class ScreenJobTests
{
    [Fact]
    public async Task A_load_sheet_is_made_from_a_ticked_order_dispatched_and_sent_to_line_receipt()
    {
        var s = await SignedIn();
        var order = await SalesOrder(s, "Sheet Customer", "Sheet Kettle", 500);
        var vm = new LoadSheetViewModel(s.Client, s.Settings);
        Guid? receipt = null;
        // The handler records the id passed with RequestLineReceipt, so the last assert can
        // compare it with the sheet's own id.
        vm.RequestLineReceipt += id => receipt = id;

        await vm.InitializeAsync(null, null);
        // The From change reloads the candidates after its debounce; a second load of its own
        // would run beside that one, off the UI thread, and fill the list twice.
        vm.From = vm.SheetDate = TrialDay;
        // Waits until the debounced reload has brought in this order and also finished, so the
        // pick below does not race a list still being refilled.
        await Until(() => vm.Candidates.Any(c => c.Row.VoucherId == order) && !vm.IsLoading);
        vm.Candidates.Single(c => c.Row.VoucherId == order).IsPicked = true;
        vm.VehicleNumber = "ka01ab1234";
        await vm.SaveAsync();
        Assert.Null(vm.ErrorMessage);
        // A first save on a fresh company is numbered LS-00001 and starts as a draft trip, and a
        // draft cannot collect money yet.
        Assert.Equal(("Load Sheet LS-00001", "Trip: Draft"), (vm.Title, vm.TripText));
        Assert.False(vm.CanCollect);

        // Only after dispatch does the trip text change and collecting become possible.
        await vm.MarkDispatchedAsync();
        Assert.Null(vm.ErrorMessage);
        Assert.Equal("Trip: Dispatched", vm.TripText);
        Assert.True(vm.CanCollect);
        vm.CollectMoneyCommand.Execute(null);
        Assert.Equal(vm.SheetId, receipt);
    }

    [AvaloniaFact]
    public async Task The_cross_on_a_picked_bill_takes_it_off_the_load_sheet()
    {
        var s = await SignedIn();
        var first = await SalesOrder(s, "Cross Customer A", "Cross Kettle", 300);
        var second = await SalesOrder(s, "Cross Customer B", "Cross Mug", 200);
        var vm = new LoadSheetViewModel(s.Client, s.Settings);
        await vm.InitializeAsync(null, null);
        vm.From = TrialDay;
        await vm.LoadCandidatesAsync();
        var window = new Window { Width = 1366, Height = 800, Content = new LoadSheetView { DataContext = vm } };
        window.Show();
        foreach (var id in new[] { first, second }) vm.Candidates.Single(c => c.Row.VoucherId == id).IsPicked = true;
        // Runs the pending UI jobs so the picked rows, and their cross buttons, are drawn before
        // the visual tree is searched.
        Dispatcher.UIThread.RunJobs();

        // The cross buttons are found by their content; two picked bills give two crosses, in the
        // order the bills were picked.
        var crosses = window.GetVisualDescendants().OfType<Button>().Where(b => "✕".Equals(b.Content)).ToList();
        Assert.Equal(2, crosses.Count);
        Assert.True(crosses[0].IsEffectivelyEnabled);
        crosses[0].Command!.Execute(crosses[0].CommandParameter);
        // Executing the first cross leaves only the second order picked, and the sheet stays
        // editable because it was never saved.
        Assert.Equal(second, Assert.Single(vm.Picked).VoucherId);
        Assert.True(vm.IsEditable);
    }

    [Fact]
    public async Task A_picked_vehicle_and_driver_show_in_the_load_sheet_register_and_its_search()
    {
        var s = await SignedIn();
        var order = await SalesOrder(s, "Fleet Customer", "Fleet Kettle", 400);
        var fleet = $"api/v1/companies/{s.CompanyId}/dispatch";
        // The vehicle is posted in lower case; the options list below is searched for it in upper
        // case.
        await ErpApi.PostAsync<VehicleDto>(s.Client.HttpClient, fleet + "/vehicles", new SaveVehicleRequest("ka05mn4321", null, null, true, false, null, null, null));
        await ErpApi.PostAsync<DriverDto>(s.Client.HttpClient, fleet + "/drivers", new SaveDriverRequest("Fleet Ravi", null, null));
        var vm = new LoadSheetViewModel(s.Client, s.Settings);
        await vm.InitializeAsync(null, null);
        // The From change reloads the candidates after its debounce; a second load of its own
        // would run beside that one, off the UI thread, and fill the list twice.
        vm.From = vm.SheetDate = TrialDay;
        await Until(() => vm.Candidates.Any(c => c.Row.VoucherId == order) && !vm.IsLoading);
        vm.Candidates.Single(c => c.Row.VoucherId == order).IsPicked = true;
        vm.Vehicle = vm.VehicleOptions.Single(o => o.Name == "KA05MN4321");
        vm.Driver = vm.DriverOptions.Single(o => o.Name == "Fleet Ravi");
        await vm.SaveAsync();
        Assert.Null(vm.ErrorMessage);

        var register = new LoadSheetRegisterViewModel(s.Client, s.Settings) { From = TrialDay };
        await register.LoadAsync();
        // Searching by vehicle number must narrow the register to exactly this sheet, with the
        // vehicle and driver it was saved with.
        register.Search = "KA05MN4321";
        var row = Assert.Single(register.Sheets);
        Assert.Equal((vm.SheetId, "KA05MN4321", "Fleet Ravi"), (row.Id, row.VehicleNumber, row.DriverName));
    }
}
