using BranoRel.Application.Features.Inventory.Commands;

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
        var item = await server.SendAsync(new CreateStockItemCommand(company.Id, "Ceiling Fan", unit.Id, 1500m, 1100m,
            10m, 1100m, "84145110", 18m, ItemGroupId: group.Id), owner);

        Assert.Equal("Crt", item.UnitSymbol);
        Assert.Equal(group.Id, item.ItemGroupId);
        Assert.Equal(18m, item.GstRatePercent);
        Assert.Equal(10m, item.OpeningStockQty);
    }
}
