/*
 * Tests for the master-import flow, run through the mediator. ValidateNewMastersCommand previews
 * sheet rows and ImportNewMastersCommand writes them; the results are then checked with direct
 * database queries and the export query. Each test opens a fresh company as the owner, so counts
 * start at zero. A row is a dictionary keyed by the sheet's column headings, and the dataset name
 * ("StockItems", "Ledgers", "Units") picks which master the rows become.
 */
using BranoRel.Application.Features.Inventory.Commands;
using BranoRel.Application.Features.Ledgers.Commands;
using BranoRel.Application.Features.MasterImport.Commands;
using BranoRel.Application.Features.MasterImport.Queries;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Tests;

/// <summary>New masters from a spreadsheet: the rows the import screen reads from the sheet, checked, then imported.</summary>
[Collection(ErpServer.Collection)]
public class MasterImportTests(ErpServer server)
{
    /// <summary>
    /// Builds one fully filled stock-item row in which only the name and HSN can vary, so two calls
    /// with different names share the group "Fans" and the unit "Pcs".
    /// </summary>
    private static Dictionary<string, string> Item(string name, string hsn = "84145110") => new()
    {
        ["Item Name"] = name, ["Product Group"] = "Fans", ["UOM"] = "Pcs", ["HSN Code"] = hsn,
        ["GST Rate %"] = "18", ["Sales Rate"] = "1500", ["Opening Stock Qty"] = "4", ["Opening Stock Rate"] = "1000",
    };

    [Fact]
    public async Task Stock_items_sheet_creates_items_with_their_group_and_unit_once()
    {
        var owner = await server.OwnerAsync();
        var company = await server.CreateCompanyAsync();
        List<Dictionary<string, string>> rows = [Item("Ceiling Fan"), Item("Table Fan")];

        // The preview runs before anything is written, so it must report both rows as creates and
        // list "Fans" as a group still to be made.
        var check = await server.SendAsync(new ValidateNewMastersCommand(company.Id, "StockItems", rows), owner);
        var first = await server.SendAsync(new ImportNewMastersCommand(company.Id, "StockItems", rows), owner);
        // Sends the identical rows a second time; the assertions expect both to be skipped and
        // none created, so names already present are not duplicated.
        var again = await server.SendAsync(new ImportNewMastersCommand(company.Id, "StockItems", rows), owner);

        Assert.Equal(2, check.ToCreate);
        Assert.Contains("Fans", check.NewGroups);
        Assert.True(first.Success);
        Assert.Equal(2, first.RecordsCreated);
        Assert.Equal(0, again.RecordsCreated);
        Assert.Equal(2, again.RecordsSkipped);
        // Includes the group and unit navigations so their names can be asserted; SingleAsync
        // would also throw if the import had made two "Ceiling Fan" items.
        var fan = await server.QueryAsync(db => db.StockItems.Include(i => i.ItemGroup).Include(i => i.Unit)
            .SingleAsync(i => i.CompanyId == company.Id && i.Name == "Ceiling Fan"));
        Assert.Equal("Fans", fan.ItemGroup!.Name);
        Assert.Equal("Pcs", fan.Unit!.Symbol);
        Assert.Equal("84145110", fan.HsnCode);
        // Two exported rows confirm that the repeat import added nothing.
        var exported = await server.SendAsync(new ExportMasterDatasetQuery(company.Id, "StockItems"), owner);
        Assert.Equal(2, exported.Rows.Count);
    }

    [Fact]
    public async Task Rows_with_bad_cells_are_errors_and_are_not_imported()
    {
        var owner = await server.OwnerAsync();
        var company = await server.CreateCompanyAsync();
        // Creates "Old Party" and then deletes it, so the fifth row below meets a ledger of that
        // name sitting in the recycle bin.
        var binned = await server.SendAsync(new ImportNewMastersCommand(company.Id, "Ledgers",
            [new() { ["Ledger Name"] = "Old Party", ["Account Group"] = "Sundry Debtors" }]), owner);
        await server.SendAsync(new DeleteLedgerCommand(company.Id, binned.LedgerIds.Single()), owner);
        // There is one row per case, in order: a valid GSTIN, a malformed GSTIN, an opening
        // balance that is not a number, no Account Group, and a name held in the recycle bin.
        List<Dictionary<string, string>> rows =
        [
            new() { ["Ledger Name"] = "Ravi Traders", ["Account Group"] = "Sundry Debtors", ["GSTIN"] = "27AAAAA0000A1Z5" },
            new() { ["Ledger Name"] = "Bad Gstin", ["Account Group"] = "Sundry Debtors", ["GSTIN"] = "27XYZ" },
            new() { ["Ledger Name"] = "Bad Balance", ["Account Group"] = "Sundry Debtors", ["Opening Balance"] = "lots" },
            new() { ["Ledger Name"] = "No Group" },
            new() { ["Ledger Name"] = "Old Party", ["Account Group"] = "Sundry Debtors" },
        ];

        var check = await server.SendAsync(new ValidateNewMastersCommand(company.Id, "Ledgers", rows), owner);
        var result = await server.SendAsync(new ImportNewMastersCommand(company.Id, "Ledgers", rows), owner);

        // Statuses come back in row order. The binned name counts as an Error here because no
        // restore confirmation is sent.
        Assert.Equal(["Create", "Error", "Error", "Error", "Error"], check.Rows.Select(r => r.Status));
        // One row is created and the other four are skipped, matching the single Create status in
        // the preview.
        Assert.Equal(1, result.RecordsCreated);
        Assert.Equal(4, result.RecordsSkipped);
        // The filter covers the names of all five rows, and only "Ravi Traders" may come back.
        Assert.Equal(["Ravi Traders"], await server.QueryAsync(db => db.Ledgers
            .Where(l => l.CompanyId == company.Id && (l.Name.StartsWith("Ravi") || l.Name.StartsWith("Bad") || l.Name == "No Group" || l.Name == "Old Party"))
            .Select(l => l.Name).ToListAsync()));
    }

    [Fact]
    public async Task A_unit_in_the_recycle_bin_is_brought_back_only_when_confirmed()
    {
        var owner = await server.OwnerAsync();
        var company = await server.CreateCompanyAsync();
        List<Dictionary<string, string>> rows = [new() { ["Symbol"] = "Box", ["Name"] = "Boxes" }];
        // Imports the unit and then deletes it, so the unit "Box" exists only in the recycle bin
        // when the import is repeated.
        await server.SendAsync(new ImportNewMastersCommand(company.Id, "Units", rows), owner);
        var box = await server.QueryAsync(db => db.Units.SingleAsync(u => u.CompanyId == company.Id && u.Symbol == "Box"));
        await server.SendAsync(new DeleteUnitCommand(company.Id, box.Id), owner);

        // Without ConfirmRecycleBinRestore the import fails, and its message names the binned
        // unit.
        var refused = await server.SendAsync(new ImportNewMastersCommand(company.Id, "Units", rows), owner);
        var confirmed = await server.SendAsync(new ImportNewMastersCommand(company.Id, "Units", rows, ConfirmRecycleBinRestore: true), owner);

        Assert.False(refused.Success);
        Assert.Contains("Unit 'Box'", refused.Message);
        Assert.True(confirmed.Success);
        // IgnoreQueryFilters counts deleted rows as well. A single row with the original Id shows
        // that the unit was restored in place rather than created again.
        var units = await server.QueryAsync(db => db.Units.IgnoreQueryFilters()
            .Where(u => u.CompanyId == company.Id && u.Symbol == "Box").ToListAsync());
        var revived = Assert.Single(units);
        Assert.Equal(box.Id, revived.Id);
        Assert.False(revived.IsDeleted);
    }
}
