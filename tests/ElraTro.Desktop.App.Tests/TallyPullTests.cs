/*
 * Checks that Sync Now pulls every master kind that a TallyServer process holds for a company, and
 * leaves out none of them. The test posts two groups, four ledgers, two units and three stock
 * items to that server and syncs with vouchers turned off. It then reads each kind back through
 * the client and matches it against the posted names.
 */
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Tests;

/// <summary>The Tally screen's Sync Now against the Tally stand-in (stubs/TallyServer) holding a company's masters.</summary>
public class TallyPullTests(HostFixture host) : IClassFixture<HostFixture>
{
    /// <summary>
    /// Two groups, four ledgers, two units and three stock items, 11 masters in all. Ledgers point
    /// at the new groups, and stock items name the units as their BASEUNITS, so each one can only
    /// be placed once the master it points at is known.
    /// </summary>
    private const string Masters = """
        <ENVELOPE><HEADER><TALLYREQUEST>Import Data</TALLYREQUEST></HEADER><BODY><IMPORTDATA>
          <REQUESTDESC><REPORTNAME>All Masters</REPORTNAME><STATICVARIABLES><SVCURRENTCOMPANY>Tally Books</SVCURRENTCOMPANY></STATICVARIABLES></REQUESTDESC>
          <REQUESTDATA>
            <TALLYMESSAGE><GROUP NAME="Mysuru Customers"><PARENT>Sundry Debtors</PARENT></GROUP></TALLYMESSAGE>
            <TALLYMESSAGE><GROUP NAME="Hubli Customers"><PARENT>Sundry Debtors</PARENT></GROUP></TALLYMESSAGE>
            <TALLYMESSAGE><LEDGER NAME="Chamundi Traders"><PARENT>Mysuru Customers</PARENT><OPENINGBALANCE>-1500.00</OPENINGBALANCE></LEDGER></TALLYMESSAGE>
            <TALLYMESSAGE><LEDGER NAME="Palace Stores"><PARENT>Mysuru Customers</PARENT></LEDGER></TALLYMESSAGE>
            <TALLYMESSAGE><LEDGER NAME="Unkal Agencies"><PARENT>Hubli Customers</PARENT></LEDGER></TALLYMESSAGE>
            <TALLYMESSAGE><LEDGER NAME="Vessel Sales"><PARENT>Sales Accounts</PARENT></LEDGER></TALLYMESSAGE>
            <TALLYMESSAGE><UNIT NAME="Roll"><ORIGINALNAME>Rolls</ORIGINALNAME><DECIMALPLACES>0</DECIMALPLACES></UNIT></TALLYMESSAGE>
            <TALLYMESSAGE><UNIT NAME="Dzn"><ORIGINALNAME>Dozens</ORIGINALNAME><DECIMALPLACES>0</DECIMALPLACES></UNIT></TALLYMESSAGE>
            <TALLYMESSAGE><STOCKITEM NAME="Brass Lamp"><BASEUNITS>Roll</BASEUNITS><GSTHSNCODE>94055000</GSTHSNCODE></STOCKITEM></TALLYMESSAGE>
            <TALLYMESSAGE><STOCKITEM NAME="Steel Plate"><BASEUNITS>Dzn</BASEUNITS><GSTHSNCODE>73239390</GSTHSNCODE></STOCKITEM></TALLYMESSAGE>
            <TALLYMESSAGE><STOCKITEM NAME="Copper Pot"><BASEUNITS>Roll</BASEUNITS><GSTHSNCODE>74181022</GSTHSNCODE></STOCKITEM></TALLYMESSAGE>
          </REQUESTDATA></IMPORTDATA></BODY></ENVELOPE>
        """;

    [Fact]
    public async Task Sync_now_pulls_groups_ledgers_units_and_stock_items_from_Tally_whole()
    {
        var s = await SignedInCompany.OpenAsync(host, "Tally Pull Traders");
        await using var tally = await StandIn.StartAsync("TallyServer", "--company", "Tally Books");
        using (var http = new HttpClient())
            await http.PostAsync(tally.Url, new StringContent(Masters));
        // SyncVouchersEnabled is false, so only masters are pulled and the voucher count must be
        // 0.
        var vm = new TallyImportViewModel(s.Client, s.Settings) { TallyServerUrl = tally.Url, TallyCompanyName = "Tally Books", SyncVouchersEnabled = false };

        await vm.SaveConfigurationAsync();
        await vm.SyncNowAsync();

        // 2 groups + 4 ledgers + 2 units + 3 stock items = 11 masters.
        Assert.Equal("Sync Complete: 11 masters, 0 vouchers created.", vm.StatusMessage);
        var groups = (await s.Client.AccountGroups.GetAllAsync(s.CompanyId)).Select(g => g.Name);
        // A page size of 500 brings every ledger back in one page, so none of the four is missed
        // because of paging.
        var ledgers = (await s.Client.Ledgers.GetAllAsync(s.CompanyId, pageSize: 500)).Items.Select(l => l.Name);
        var units = (await s.Client.Inventory.GetUnitsAsync(s.CompanyId)).Select(u => u.Symbol);
        var items = (await s.Client.Inventory.GetStockItemsAsync(s.CompanyId)).Select(i => i.Name);
        // The first argument is the superset, so this only requires the named groups to be among
        // the company's groups. Groups that are already present, such as Sundry Debtors, do not
        // fail it.
        Assert.Subset(groups.ToHashSet(), new HashSet<string> { "Mysuru Customers", "Hubli Customers" });
        Assert.Subset(ledgers.ToHashSet(), new HashSet<string> { "Chamundi Traders", "Palace Stores", "Unkal Agencies", "Vessel Sales" });
        // A unit's NAME in the message is matched against the Symbol here, so Roll and Dzn must
        // land as symbols, not as the ORIGINALNAME values.
        Assert.Subset(units.ToHashSet(), new HashSet<string> { "Roll", "Dzn" });
        // Stock items are compared exactly, once sorted, so no extra or missing item passes.
        Assert.Equal(["Brass Lamp", "Copper Pot", "Steel Plate"], items.Order());
    }
}
