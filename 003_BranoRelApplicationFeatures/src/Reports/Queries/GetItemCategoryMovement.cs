/*
 * Builds a stock-movement report grouped by stock category for one company and date range. The
 * handler reuses the stock-movement query's load and line-building steps, optionally narrowed to
 * one category. It then groups the item lines by category, totals each group through Line and sums
 * the groups into report totals. Categories are sorted by name ignoring case, with uncategorised
 * items last, and items inside each category are sorted by name.
 */
using BranoRel.Application.Common.Exceptions;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Enums;
using MediatR;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Item-category movement. Groups <see cref="GetStockMovementQuery"/>'s item lines
/// by the stock category they carry.
/// </summary>
public record GetItemCategoryMovementQuery(
    Guid CompanyId, DateOnly FromDate, DateOnly ToDate, Guid? StockCategoryId = null)
    : IRequest<ItemCategoryMovementDto>, ICompanyScopedRequest;

public class GetItemCategoryMovementQueryHandler
    : IRequestHandler<GetItemCategoryMovementQuery, ItemCategoryMovementDto>
{
    public const string NoCategoryLabel = "(No category)";
    private readonly IApplicationDbContext _db;

    public GetItemCategoryMovementQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<ItemCategoryMovementDto> Handle(
        GetItemCategoryMovementQuery request, CancellationToken cancellationToken)
    {
        // An empty id means "no filter" rather than a constraint on a bogus id.
        Guid? categoryFilter = request.StockCategoryId is { } sid && sid != Guid.Empty ? sid : null;

        // The load receives only ToDate as a date bound, while BuildLines receives both FromDate
        // and ToDate.
        var union = await GetStockMovementQueryHandler.LoadAsync(
            _db, request.CompanyId, request.ToDate, stockItemIds: null, stockGroupId: null,
            cancellationToken, categoryFilter);

        var lines = GetStockMovementQueryHandler.BuildLines(union, request.FromDate, request.ToDate);

        // A line with no category id is always labelled "(No category)". A category with an id but
        // no name gets the same label, keeps its own id and sorts among the named categories
        // rather than last.
        var categories = lines
            .GroupBy(i => (i.StockCategoryId, Name: i.StockCategoryId is null ? NoCategoryLabel : (i.StockCategoryName ?? NoCategoryLabel)))
            .Select(g => Line(g.Key.StockCategoryId, g.Key.Name, g.OrderBy(i => i.ItemName, StringComparer.OrdinalIgnoreCase).ToList()))
            .OrderBy(l => l.StockCategoryId is null ? 1 : 0)   // "(No category)" last
            .ThenBy(l => l.CategoryName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Outward value serves as sales here and is also the base of the margin below.
        decimal totalSales = categories.Sum(l => l.OutwardValue);
        decimal totalProfit = categories.Sum(l => l.GrossProfit);
        // Margin percent, e.g. profit 25 on sales 200 gives 12.50; zero sales gives 0 instead of
        // dividing by zero.
        return new ItemCategoryMovementDto(
            request.FromDate, request.ToDate, categories,
            categories.Sum(l => l.OpeningValue),
            categories.Sum(l => l.InwardValue),
            totalSales,
            categories.Sum(l => l.ClosingValue),
            totalProfit,
            totalSales != 0 ? Math.Round(totalProfit / totalSales * 100m, 2, MidpointRounding.AwayFromZero) : 0m);
    }

    // Aggregate an already date-windowed set of item lines into one category's block.
    private static ItemCategoryMovementLineDto Line(Guid? id, string name, List<StockMovementLineDto> items)
    {
        // A null symbol and an empty one count as the same unit.
        var units = items.Select(i => i.UnitSymbol ?? string.Empty).Distinct().ToList();
        // For example, items all in "kg" give unit "kg", while "kg" with "pcs" gives null. The
        // flag passed below is then false.
        var unit = units.Count == 1 && units[0] != string.Empty ? units[0] : null;

        // The average rate is value divided by quantity, e.g. 1050 over 10 gives 105.00, and zero
        // quantity gives 0.
        decimal inQty = items.Sum(i => i.InwardQty), inVal = items.Sum(i => i.InwardValue);
        decimal outQty = items.Sum(i => i.OutwardQty), outVal = items.Sum(i => i.OutwardValue);
        decimal profit = items.Sum(i => i.ProfitValue);
        return new ItemCategoryMovementLineDto(
            id, name, items.Count, unit, units.Count <= 1,
            items.Sum(i => i.OpeningQty), items.Sum(i => i.OpeningValue),
            inQty, inQty != 0 ? Math.Round(inVal / inQty, 2, MidpointRounding.AwayFromZero) : 0m, inVal,
            outQty, outQty != 0 ? Math.Round(outVal / outQty, 2, MidpointRounding.AwayFromZero) : 0m, outVal,
            items.Sum(i => i.ClosingQty), items.Sum(i => i.ClosingValue),
            profit, outVal != 0 ? Math.Round(profit / outVal * 100m, 2, MidpointRounding.AwayFromZero) : 0m,
            items);
    }
}
