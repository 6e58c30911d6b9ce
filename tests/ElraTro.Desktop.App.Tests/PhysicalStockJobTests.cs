/*
 * Counts an item on the physical stock screen and checks that the counted line is valued at the
 * item's rate: 50 at 175 gives 8750. It then checks that the saved voucher's single item line
 * stores the same quantity, rate and amount.
 */
using Avalonia.Headless.XUnit;
using BranoRel.Domain.Enums;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Tests;

public partial class ScreenJobTests
{
    [AvaloniaFact]
    public async Task Loaded_physical_stock_lines_are_valued_at_the_items_rate_and_stored_with_it()
    {
        var s = await SignedIn();
        await Item(s, "Count Bottle", 218.75m);   // 50 in stock at 175
        var vm = new PhysicalStockViewModel(s.Client, s.Settings, new SessionServices(s, fixture).Shell());
        await vm.InitializeAsync();
        vm.VoucherDate = TrialDay.ToDateTime(TimeOnly.MinValue);
        // Loading fills the lines from the company's items, and the counted quantity is typed into
        // this item's line.
        vm.LoadItems();
        var line = vm.Lines.Single(l => l.Item?.Name == "Count Bottle");
        line.CountedText = "50";
        Assert.Equal((175m, 8750m), (line.Rate, line.Value));
        await vm.SaveAsync();
        Assert.Null(vm.ErrorMessage);

        var type = (await s.Client.VoucherTypes.GetAllAsync(s.CompanyId)).First(t => t.Category == VoucherCategory.PhysicalStock);
        // Takes the newest voucher of the physical stock type, then fetches it in full to reach
        // its item lines.
        var saved = await s.Client.Vouchers.GetByIdAsync(s.CompanyId, (await s.Client.Vouchers.GetLatestAsync(s.CompanyId, type.Id))!.Id);
        var stored = Assert.Single(saved!.ItemLines);
        Assert.Equal((50m, 175m, 8750m), (stored.Quantity, stored.Rate, stored.Amount));
    }
}
