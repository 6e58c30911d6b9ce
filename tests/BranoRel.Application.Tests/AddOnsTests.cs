/*
 * Tests the daily-tracking add-ons through the shared ErpServer fixture, each test opening its own
 * sales books and sending commands as their owner: a saved day-stock sheet is valued and its
 * average rate carries over to the next day, an item of one company is refused on another
 * company's sheet, and a conversion batch naming one item twice keeps one row.
 */
using BranoRel.Application.Features.AddOns.DailyTracking.Dtos;
using BranoRel.Domain.Entities.AddOns;
using BranoRel.Application.Features.AddOns.DailyTracking.Queries;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Tests;

[Collection(ErpServer.Collection)]
public class AddOnsTests(ErpServer server)
{
    [Fact]
    public async Task Day_stock_is_saved_valued_and_its_rate_carried_to_the_next_day()
    {
        var books = await SalesBooks.OpenAsync(server);

        var sheet = await server.SendAsync(new SaveDailyStockBulkCommand(books.Company.Id, SalesBooks.Date,
            [new(books.ItemId, 40m, 5m, 75m, "rack 3")]), books.Owner);
        var nextDay = await server.SendAsync(new GetDailyTrackingSheetQuery(books.Company.Id, SalesBooks.Date.AddDays(1)), books.Owner);

        var row = Rows(sheet).Single(r => r.StockItemId == books.ItemId);
        // The expected value 3000 is the 40 in stock at the 75 average rate.
        Assert.Equal((40m, 5m, 75m, 3000m, "rack 3"), (row.TodaysStock, row.OrderedStatus, row.AvgRate, row.MaterialStockValue, row.Notes));
        Assert.Equal(3000m, sheet.TotalApproxStockValue);
        var next = Rows(nextDay).Single(r => r.StockItemId == books.ItemId);
        // The next day's stock starts at 0, while the rate 75 is kept.
        Assert.Equal((0m, 75m), (next.TodaysStock, next.AvgRate));
    }

    [Fact]
    public async Task Stock_of_another_company_item_is_refused()
    {
        var books = await SalesBooks.OpenAsync(server);
        var other = await server.CreateCompanyAsync();

        // The item belongs to the books' company, so saving it under the other company's id must
        // raise a validation error.
        await Assert.ThrowsAsync<ValidationAppException>(() => server.SendAsync(new SaveDailyStockBulkCommand(other.Id, SalesBooks.Date,
            [new(books.ItemId, 1m, 0m)]), books.Owner));
    }

    [Fact]
    public async Task Item_listed_twice_in_a_conversion_batch_keeps_one_row_with_the_last_input()
    {
        var books = await SalesBooks.OpenAsync(server);

        var matrix = await server.SendAsync(new SaveConversionMatrixBulkCommand(books.Company.Id,
            [new(books.ItemId, false, AddOnItemType.Other, 10m, null, 0m, null, 0m, 0m, 0m, 1),
             new(books.ItemId, false, AddOnItemType.Other, 12m, null, 0m, null, 0m, 0m, 0m, 1)]), books.Owner);

        // Of the two entries, with 10 and 12 pieces per box, only the later one's 12 remains.
        Assert.Equal(12m, matrix.Single(r => r.StockItemId == books.ItemId).PcsInBox);
    }

    /// <summary>
    /// Joins the three groups so a test finds an item whichever group it is sorted into.
    /// </summary>
    private static IEnumerable<DailyStockRowDto> Rows(DailyStockSheetDto sheet) =>
        sheet.RawMaterials.Concat(sheet.FinishedStock).Concat(sheet.OtherItems);
}
