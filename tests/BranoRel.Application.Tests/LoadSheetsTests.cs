/*
 * Tests load sheets planned from pending sales orders: saving a sheet takes its orders off the
 * candidate list, and once a sheet is delivered its status can no longer change and it can no
 * longer be saved.
 */
using BranoRel.Application.Features.LoadSheets;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Tests;

[Collection(ErpServer.Collection)]
public class LoadSheetsTests(ErpServer server)
{
    [Fact]
    public async Task Load_sheet_planned_from_pending_orders_takes_them_off_the_pending_list()
    {
        var books = await SalesBooks.OpenAsync(server);
        var first = await OrderBooks.OrderAsync(server, books, 10, 100m);
        var second = await OrderBooks.OrderAsync(server, books, 2, 100m);
        // The same query is sent before and after the save, so only the saved sheet can change its
        // result.
        var pending = Pending(books);

        var before = await server.SendAsync(pending, books.Owner);
        var sheet = await server.SendAsync(new SaveLoadSheetCommand(books.Company.Id, null, Sheet(first, second)), books.Owner);
        var after = await server.SendAsync(pending, books.Owner);

        // Both sides are sorted first, so the order of the candidates does not matter.
        Assert.Equal(new[] { first, second }.Order(), before.Select(c => c.VoucherId).Order());
        Assert.Equal(("LS-00001", "Draft"), (sheet.Number, sheet.Status));
        // Both orders are for one party, giving 1 party, 2 bills and 10 + 2 = 12 units.
        Assert.Equal((1, 2, 12m), (sheet.Totals.Parties, sheet.Totals.Bills, sheet.Totals.Quantity));
        Assert.Empty(after);
    }

    [Fact]
    public async Task Delivered_sheet_can_no_longer_be_changed_or_go_back()
    {
        var books = await SalesBooks.OpenAsync(server);
        var order = await OrderBooks.OrderAsync(server, books, 1, 100m);
        var sheet = await server.SendAsync(new SaveLoadSheetCommand(books.Company.Id, null, Sheet(order)), books.Owner);

        // The status is sent in lower case and comes back as "Delivered".
        var delivered = await server.SendAsync(new ChangeLoadSheetStatusCommand(books.Company.Id, sheet.Id!.Value, "delivered"), books.Owner);

        Assert.Equal("Delivered", delivered.Status);
        // After delivery, moving back to Loaded and saving the sheet again are both conflicts.
        await Assert.ThrowsAsync<ConflictException>(() => server.SendAsync(new ChangeLoadSheetStatusCommand(books.Company.Id, sheet.Id.Value, "Loaded"), books.Owner));
        await Assert.ThrowsAsync<ConflictException>(() => server.SendAsync(new SaveLoadSheetCommand(books.Company.Id, sheet.Id, Sheet(order)), books.Owner));
    }

    /// <summary>
    /// Candidates of kind "orders" for the single day SalesBooks.Date; the same arguments are used
    /// for every call.
    /// </summary>
    private static GetLoadSheetCandidatesQuery Pending(SalesBooks books) =>
        new(books.Company.Id, "orders", SalesBooks.Date, SalesBooks.Date, null, false, null, true, null);

    /// <summary>
    /// A sheet dated SalesBooks.Date with a fixed vehicle number and name, carrying the given order
    /// ids.
    /// </summary>
    private static SaveLoadSheetRequest Sheet(params Guid[] orders) =>
        new(SalesBooks.Date, null, null, "MH12AB1234", null, "Raju", null, null, null, [.. orders]);
}
