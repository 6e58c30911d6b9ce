/*
 * Creates a two-line cash sale through the client and opens the sales return screen in a headless
 * window. It checks that the bill is listed with its number and date, then saves a return of one
 * mug. The sale's lines and the expected returned and returnable quantities are checked against
 * each other.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BranoRel.Application.Features.Inventory.Commands;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Domain.Enums;
using ElraTro.Desktop.App.ViewModels;
using ElraTro.Desktop.App.Views;

namespace ElraTro.Desktop.App.Tests;

/// <summary>
/// Shares one open company across this class's tests through the fixture.
/// </summary>
public class SalesReturnTests(OpenCompanyFixture company) : IClassFixture<OpenCompanyFixture>
{
    [AvaloniaFact]
    public async Task Sales_return_lists_a_two_line_invoice_with_its_date_and_saves_a_return_of_one_item()
    {
        var (client, settings) = (company.Client, company.Settings);
        var companyId = settings.Get<Guid?>("ActiveCompanyId")!.Value;
        var day = new DateOnly(DateTime.Today.Year, DateTime.Today.Month, 1); // the trial takes the 1st
        var unit = (await client.Inventory.GetUnitsAsync(companyId)).First().Id;
        var lines = new List<VoucherItemLineInput>();
        foreach (var (name, qty, rate) in new[] { ("Return Kettle", 2m, 900m), ("Return Mug", 3m, 150m) })
        {
            var item = await client.Inventory.CreateStockItemAsync(companyId, new CreateStockItemCommand(companyId, name, unit, rate, rate * 0.8m, 20, rate * 0.8m, "7323", 18m));
            // Line amounts are quantity × rate: 2 × 900 = 1800 and 3 × 150 = 450. Together they
            // make 2250, the total posted to the Cash and Sales Account entries.
            lines.Add(new VoucherItemLineInput(item.Id, qty, rate, qty * rate, "", false));
        }
        var ledgers = (await client.Ledgers.GetAllAsync(companyId)).Items;
        var sales = (await client.VoucherTypes.GetAllAsync(companyId)).First(t => t.Category == VoucherCategory.Sales);
        var sale = await client.Vouchers.CreateAsync(companyId, new CreateVoucherCommand(companyId, sales.Id, day, null, null, null, Guid.NewGuid(),
            [new(ledgers.First(l => l.Name == "Cash").Id, BalanceType.Debit, 2250m, null), new(ledgers.First(l => l.Name == "Sales Account").Id, BalanceType.Credit, 2250m, null)],
            lines, BuyerName: "Walk-in Ravi"));

        var vm = new SalesReturnViewModel(client, settings);
        var w = new Window { Width = 1366, Height = 800, Content = new SalesReturnView { DataContext = vm } };
        w.Show();
        await vm.LoadAsync();
        Dispatcher.UIThread.RunJobs();

        var bill = Assert.Single(vm.Bills);
        Assert.Equal((sale.VoucherNumber, day), (bill.VoucherNumber, bill.VoucherDate));
        // The bill is shown as its number, four spaces and the date as dd-MM-yyyy, read from the
        // text block's inlines.
        Assert.Contains($"{sale.VoucherNumber}    {day:dd-MM-yyyy}", w.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Inlines?.Text));
        vm.SelectedBill = bill;
        // Polls up to 100 × 50 ms, five seconds, for the selected bill's invoice to load; the test
        // does not assert on a timeout here.
        for (var i = 0; i < 100 && !vm.HasInvoice; i++) await Task.Delay(50);
        ReturnLineRow Line(string name) => vm.Lines.Single(l => l.Name == name);
        Line("Return Mug").ReturnQuantity = 1;
        vm.ReturnDate = day;
        await vm.SaveAsync();

        Assert.Null(vm.ErrorMessage);
        Assert.True(vm.HasSaved);
        // Nothing of the kettle was returned. One of three mugs was returned, leaving 3 − 1 = 2
        // returnable.
        Assert.Equal((0m, 1m, 2m), (Line("Return Kettle").Returned, Line("Return Mug").Returned, Line("Return Mug").Returnable));
    }
}
