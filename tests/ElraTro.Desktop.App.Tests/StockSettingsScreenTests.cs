/*
 * Each test creates its own company, adds stock items with rates, and drives a view model through
 * the same calls its screen makes. It then checks what was saved by reading it back: the daily
 * stock test through a second, fresh view model, and the barcode test through the client's stock
 * item list.
 */
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Tests;

/// <summary>
/// The daily stock screen (item settings, then a day's counts) and the barcode generation settings
/// (a prefix change once items have barcodes), each through its view model on a company of its own;
/// what the server then holds is read back through the screen or the client.
/// </summary>
public partial class ScreenJobTests
{
    [Fact]
    public async Task Daily_stock_item_settings_and_a_days_counts_are_saved_and_shown_in_the_overview()
    {
        var s = await OwnCompany(await SignedIn(), "Daily Stock Traders");
        foreach (var (name, rate) in new[] { ("Towel", 120m), ("Bottle", 60m), ("Lamp", 450m) })
            await Item(s, name, rate);
        var vm = new DailyStockViewModel(s.Client, s.Settings);
        // InitializeAsync runs before LoadConversionAsync, which fills ConversionItems.
        await vm.InitializeAsync();
        await vm.LoadConversionAsync();
        // ToDictionary throws on duplicate names, so the three items must appear in the list
        // exactly once each.
        var settings = vm.ConversionItems.ToDictionary(i => i.ItemName);
        (settings["Towel"].ItemType, settings["Bottle"].ItemType, settings["Lamp"].ItemType) = ("RawMaterial", "RawMaterial", "FinishedGood");
        settings["Towel"].MinOrderLevel = 80;
        await vm.SaveConversionAsync();
        Assert.Null(vm.ErrorMessage);

        // RawMaterials must reflect the types just saved; Single throws unless Towel appears in it
        // exactly once.
        var towel = vm.RawMaterials.Single(r => r.ItemName == "Towel");
        (towel.TodaysStock, towel.OrderedQty) = (64, 20);
        vm.RawMaterials.Single(r => r.ItemName == "Bottle").TodaysStock = 48;
        vm.FinishedStock.Single(r => r.ItemName == "Lamp").TodaysStock = 19;
        await vm.SaveSheetAsync();
        Assert.Null(vm.ErrorMessage);

        // A new view model reads everything back from the server, so the assertions check saved
        // data rather than the first view model's state.
        var overview = new DailyStockViewModel(s.Client, s.Settings);
        await overview.InitializeAsync();
        await overview.LoadConversionAsync();
        // The expected order is alphabetical by name. MinOrderLevel is 0 where it was never set,
        // and Towel keeps 80.
        Assert.Equal([("Bottle", "RawMaterial", 0m), ("Lamp", "FinishedGood", 0m), ("Towel", "RawMaterial", 80m)],
            overview.ConversionItems.Select(i => (i.ItemName, i.ItemType, i.MinOrderLevel)));
        // Bottle's ordered quantity was never set and comes back as 0, while Towel keeps 64 in
        // stock and 20 ordered.
        Assert.Equal([("Bottle", 48m, 0m), ("Towel", 64m, 20m)], overview.RawMaterials.Select(r => (r.ItemName, r.TodaysStock, r.OrderedQty)));
        Assert.Equal(("Lamp", 19m), overview.FinishedStock.Select(r => (r.ItemName, r.TodaysStock)).Single());
    }

    [Fact]
    public async Task A_new_barcode_prefix_keeps_the_items_barcodes_and_then_regenerates_them()
    {
        var s = await OwnCompany(await SignedIn(), "Barcode Prefix Traders");
        await Item(s, "Coded Kettle", 900);
        await Item(s, "Coded Mug", 150);
        // Reads barcodes straight from the client, keyed by item name, independent of the view
        // model's own state.
        async Task<Dictionary<string, string?>> Barcodes()
            => (await s.Client.Inventory.GetStockItemsAsync(s.CompanyId)).ToDictionary(i => i.Name, i => i.Barcode);
        var before = await Barcodes();
        var vm = new BarcodeGenerationViewModel(s.Client, s.Settings);
        await vm.LoadAsync();

        vm.Prefix = "8901234";
        await vm.SaveAsync();
        // The assertion requires that saving a new prefix while items already have barcodes leaves
        // the view model at its first choice step.
        Assert.True(vm.IsChoiceStep1);
        // Keeping existing barcodes takes three steps: choose the option, continue, then confirm.
        vm.KeepExisting = true;
        vm.ContinueChoice();
        await vm.ConfirmChoiceAsync();
        Assert.Null(vm.ErrorMessage);
        // This item is added after the prefix change, so it is the one expected to carry the new
        // prefix while the earlier two keep theirs.
        await Item(s, "Coded Lamp", 700);
        var kept = await Barcodes();
        Assert.Equal((before["Coded Kettle"], before["Coded Mug"]), (kept["Coded Kettle"], kept["Coded Mug"]));
        Assert.StartsWith("8901234", kept["Coded Lamp"]);

        // The second change chooses regeneration instead, after which every item's barcode,
        // including the first two, must start with the new prefix.
        vm.Prefix = "8907";
        await vm.SaveAsync();
        vm.RegenerateExisting = true;
        vm.ContinueChoice();
        await vm.ConfirmChoiceAsync();
        Assert.Null(vm.ErrorMessage);
        Assert.All((await Barcodes()).Values, b => Assert.StartsWith("8907", b));
    }
}
