/*
 * Runs the MarketConnect screen's view model against a separate process started with an API key
 * and a JSON file of orders. The company comes from the shared signed-in helper, and two debtor
 * ledgers and two stock items are created on it first. The customers, items and sales-order
 * modules are switched on, the settings saved and the connection tested before one sync runs. The
 * test then checks the count in the sync log, and that the market's order arrived as a sales order
 * with the company's own numbering and the order's grand total.
 */
using BranoRel.Application.Features.Inventory.Commands;
using BranoRel.Application.Features.Ledgers.Commands;
using BranoRel.Domain.Enums;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Tests;

/// <summary>The MarketConnect screen against the MarketConnect stand-in (stubs/MarketConnect).</summary>
public class MarketConnectTests(HostFixture host) : IClassFixture<HostFixture>
{
    [Fact]
    public async Task Sync_now_pushes_customers_and_items_and_pulls_the_markets_order_in_as_a_sales_order()
    {
        var s = await SignedInCompany.OpenAsync(host, "Market Traders");
        // The two customers are made under the Sundry Debtors group, found by name among the
        // company's groups.
        var debtors = (await s.Client.AccountGroups.GetAllAsync(s.CompanyId)).First(g => g.Name == "Sundry Debtors").Id;
        foreach (var name in new[] { "Anand Stores", "Bharat Mart" })
            await s.Client.Ledgers.CreateAsync(s.CompanyId, new CreateLedgerCommand(s.CompanyId, name, debtors, 0, BalanceType.Debit,
                false, false, null, null, null, null, "Karnataka", null, null, null));
        var unit = (await s.Client.Inventory.GetUnitsAsync(s.CompanyId)).First().Id;
        foreach (var name in new[] { "Steel Tumbler", "Copper Jug" })
            await s.Client.Inventory.CreateStockItemAsync(s.CompanyId, new CreateStockItemCommand(s.CompanyId, name, unit, 250, 200, 0, 200, "7323", 18m));
        // The orders go to a temporary file whose path is passed with --orders when the process
        // starts.
        var orders = Path.GetTempFileName();
        // The order names a customer and an item made above, and its totals agree: 2 × 250 = 500,
        // 18% tax is 90, so the grand total is 590, which the saved sales order's amount must
        // match.
        await File.WriteAllTextAsync(orders, """
            [{ "orderNumber": "MKT-501", "orderDate": "2025-06-02", "customerName": "Anand Stores", "salesmanName": "Ravi",
               "subTotal": 500, "discountTotal": 0, "taxTotal": 90, "grandTotal": 590,
               "items": [{ "itemCode": "", "itemName": "Steel Tumbler", "quantity": 2, "unit": "Nos", "unitPrice": 250,
                           "discountPercent": 0, "discountAmount": 0, "gstRate": 18, "taxAmount": 90, "totalAmount": 590, "remarks": "" }] }]
            """);
        // await using stops the started process when the test ends, pass or fail.
        await using var market = await StandIn.StartAsync("MarketConnect", "--api-key", "mk-test-key", "--orders", orders);

        var vm = new MarketConnectViewModel(s.Client, s.Settings) { MarketApiUrl = market.Url, MarketApiKey = "mk-test-key" };
        // Every other module is switched off, so the sync counts only these three: two customers,
        // two items and one order.
        foreach (var m in vm.Modules) m.Enabled = m.Key is "Customers" or "Items" or "SalesOrders";
        await vm.SaveAsync();
        // After saving, the entered URL must still be in place and no error set.
        Assert.Equal((null, "Loaded.", market.Url), (vm.ErrorMessage, vm.StatusMessage, vm.MarketApiUrl));
        await vm.TestConnectionAsync();
        Assert.StartsWith("✔ Connected.", vm.TestResult);
        await vm.SyncNowAsync(null);

        // Two customers and two items pushed, one order pulled.
        Assert.StartsWith("Full sync: Success - 5 of 5 records.", vm.StatusMessage);
        // The newest log row is the whole run, module All, with all five records succeeded.
        Assert.Equal(("All", "Success", 5), (vm.Logs[0].Module, vm.Logs[0].Status, vm.Logs[0].Succeeded));
        var orderType = (await s.Client.VoucherTypes.GetAllAsync(s.CompanyId)).First(t => t.Category == VoucherCategory.SalesOrder).Id;
        var order = Assert.Single((await s.Client.Vouchers.GetVouchersAsync(s.CompanyId, voucherTypeId: orderType)).Items);
        // The pulled order is numbered in the SO-MKT- series rather than carrying the market's own
        // order number.
        Assert.Equal(("SO-MKT-0001", "Anand Stores", 590m), (order.VoucherNumber, order.PartyName, order.Amount));
    }
}
