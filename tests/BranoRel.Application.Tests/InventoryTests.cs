/*
 * Exercises inventory commands against the shared ErpServer fixture: creating units, groups and
 * stock items, importing and creating bills of materials, and issuing barcodes. Each test opens a
 * fresh company, sends commands as the owner principal, and reads results either from the returned
 * DTO or straight from the database through QueryAsync. The barcode test writes stock items
 * directly to the context, so their codes never pass through the generator.
 */
using BranoRel.Application.Features.Inventory.Barcodes;
using BranoRel.Application.Features.Inventory.Commands;
using BranoRel.Domain.Entities.Inventory;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Tests;

[Collection(ErpServer.Collection)]
public class InventoryTests(ErpServer server)
{
    [Fact]
    public async Task Unit_group_and_stock_item_are_created_and_linked()
    {
        var owner = await server.OwnerAsync();
        var company = await server.CreateCompanyAsync();

        var unit = await server.SendAsync(new CreateUnitCommand(company.Id, "Crt", "Cartons", 0), owner);
        var group = await server.SendAsync(new CreateStockItemGroupCommand(company.Id, "Fans"), owner);
        // The assertions below pin 10 as the opening quantity and 18 as the GST rate among the
        // positional arguments; the named ItemGroupId links the item to the group created above.
        var item = await server.SendAsync(new CreateStockItemCommand(company.Id, "Ceiling Fan", unit.Id, 1500m, 1100m,
            10m, 1100m, "84145110", 18m, ItemGroupId: group.Id), owner);

        Assert.Equal("Crt", item.UnitSymbol);
        Assert.Equal(group.Id, item.ItemGroupId);
        Assert.Equal(18m, item.GstRatePercent);
        Assert.Equal(10m, item.OpeningStockQty);
    }

    [Fact]
    public async Task Bom_sheet_rows_naming_the_finished_good_in_another_case_keep_all_their_components()
    {
        var owner = await server.OwnerAsync();
        var company = await server.CreateCompanyAsync();
        var unit = await server.SendAsync(new CreateUnitCommand(company.Id, "Crt", "Cartons", 0), owner);
        foreach (var name in new[] { "Table", "Top", "Leg" })
            await server.SendAsync(new CreateStockItemCommand(company.Id, name, unit.Id, 100m, 80m, 0m, 0m, null, 18m), owner);

        // The second row names the same finished good as "TABLE", differing only in case, and
        // brings a different component.
        await server.SendAsync(new ImportBomsFromExcelCommand(company.Id,
            [new("Table", "", 1m, "Top", 1m), new("TABLE", "", 1m, "Leg", 4m)]), owner);

        // Counts components across every BOM of the company, so the test passes only if both Top
        // and Leg survive the import, however the rows end up grouped.
        var components = await server.QueryAsync(db => db.BillOfMaterials.Where(b => b.CompanyId == company.Id)
            .SelectMany(b => b.Components).CountAsync());
        Assert.Equal(2, components);
    }

    [Fact]
    public async Task Bom_component_from_another_company_is_refused()
    {
        var owner = await server.OwnerAsync();
        var company = await server.CreateCompanyAsync();
        var other = await server.CreateCompanyAsync();
        var unit = await server.SendAsync(new CreateUnitCommand(company.Id, "Crt", "Cartons", 0), owner);
        var otherUnit = await server.SendAsync(new CreateUnitCommand(other.Id, "Crt", "Cartons", 0), owner);
        var table = await server.SendAsync(new CreateStockItemCommand(company.Id, "Table", unit.Id, 100m, 80m, 0m, 0m, null, 18m), owner);
        var foreign = await server.SendAsync(new CreateStockItemCommand(other.Id, "Top", otherUnit.Id, 100m, 80m, 0m, 0m, null, 18m), owner);

        // The component belongs to the other company, so the BOM command must fail with
        // NotFoundException rather than link items across companies.
        await Assert.ThrowsAsync<BranoRel.Shared.Exceptions.NotFoundException>(() => server.SendAsync(
            new CreateStockItemBomCommand(company.Id, table.Id, "Table", 1m, [new(foreign.Id, 1m)]), owner));
    }

    [Fact]
    public async Task Barcode_generation_moves_past_a_run_of_25_hand_entered_barcodes()
    {
        var owner = await server.OwnerAsync();
        var company = await server.CreateCompanyAsync();
        var unit = await server.SendAsync(new CreateUnitCommand(company.Id, "Crt", "Cartons", 0), owner);
        // Reads the barcode setting the generator works from, so the hand-entered codes below are
        // built in the same format it produces.
        var setting = await server.QueryAsync(db => BarcodeIssuer.GetSettingOrDefaultAsync(db, company.Id, default));
        await server.QueryAsync(db =>
        {
            for (var n = 1; n <= 25; n++)
                db.StockItems.Add(new StockItem(company.Id, $"Hand {n}", unit.Id, 0m, 0m, 0m, 0m, barcode: BarcodeFormat.Build(setting, 0, null, n)));
            return db.SaveChangesAsync();
        });

        // The first generation attempt collides with that run and must fail with
        // ConflictException; the retry must then yield sequence 26, the first number past the 25
        // hand-entered codes.
        await Assert.ThrowsAsync<BranoRel.Shared.Exceptions.ConflictException>(() =>
            server.SendAsync(new GenerateBarcodeCommand(company.Id, null), owner));
        var issued = await server.SendAsync(new GenerateBarcodeCommand(company.Id, null), owner);

        Assert.Equal(BarcodeFormat.Build(setting, 0, null, 26), issued.Code);
    }
}
