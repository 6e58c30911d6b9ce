/*
 * Checks the Target setup screen end to end for June 2025. It sets quantities and prices on two
 * category lines and a labour cost, then saves. A second view model reads the target back, saves
 * actual labour and electricity, and reloads them.
 */
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Tests;

/// <summary>The Target setup screen: a month's target saved with two category lines, then its actual expenses.</summary>
public class TargetSetupTests(HostFixture host) : IClassFixture<HostFixture>
{
    [Fact]
    public async Task A_month_with_two_category_lines_and_its_actual_expenses_are_saved_and_read_back()
    {
        var s = await SignedInCompany.OpenAsync(host, "Target Traders");
        var vm = new TargetSetupViewModel(s.Client, s.Settings);
        var said = new List<string?>();
        // Records every StatusMessage value, so the save message is still found even if a later
        // step replaces it before the assertion.
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.StatusMessage)) said.Add(vm.StatusMessage); };
        await vm.InitializeAsync(2025, 6);
        var (finished, trading) = (vm.Lines.Single(l => l.Name == "Finished Goods"), vm.Lines.Single(l => l.Name == "Trading Goods"));
        (finished.TargetQty, finished.SellingPrice, trading.TargetQty, trading.SellingPrice) = (200, 100, 50, 400);
        vm.LabourCost = 5000;

        await vm.SaveAsync();
        Assert.Null(vm.ErrorMessage);
        Assert.Contains("Target for June 2025 saved.", said);

        var again = new TargetSetupViewModel(s.Client, s.Settings);
        await again.InitializeAsync(2025, 6);
        // Only lines with an Id were saved. SalesValue is quantity times price: 200 × 100 = 20000
        // and 50 × 400 = 20000.
        Assert.Equal([("Finished Goods", 200m, 20000m), ("Trading Goods", 50m, 20000m)],
            again.Lines.Where(l => l.Id is not null).Select(l => (l.Name, l.TargetQty, l.SalesValue)).OrderBy(l => l.Name));
        Assert.Equal(5000m, again.LabourCost);
        again.ActualLabour = 4800;
        again.ActualElectricity = 1200;
        await again.SaveActualsAsync();
        Assert.Equal("Actual expenses for June 2025 saved.", again.StatusMessage);

        // Reloads from the server, so the actuals below come from what was saved, not from the
        // values typed into the view model.
        await again.LoadAsync();
        Assert.Equal((4800m, 1200m), (again.ActualLabour, again.ActualElectricity));
    }
}
