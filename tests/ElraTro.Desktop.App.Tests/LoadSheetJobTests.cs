using ElraTro.Desktop.App.ViewModels;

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
        vm.RequestLineReceipt += id => receipt = id;

        await vm.InitializeAsync(null, null);
        vm.From = vm.SheetDate = TrialDay;
        await vm.LoadCandidatesAsync();
        vm.Candidates.Single(c => c.Row.VoucherId == order).IsPicked = true;
        vm.VehicleNumber = "ka01ab1234";
        await vm.SaveAsync();
        Assert.Null(vm.ErrorMessage);
        Assert.Equal(("Load Sheet LS-00001", "Trip: Draft"), (vm.Title, vm.TripText));
        Assert.False(vm.CanCollect);

        await vm.MarkDispatchedAsync();
        Assert.Null(vm.ErrorMessage);
        Assert.Equal("Trip: Dispatched", vm.TripText);
        Assert.True(vm.CanCollect);
        vm.CollectMoneyCommand.Execute(null);
        Assert.Equal(vm.SheetId, receipt);
    }
}
