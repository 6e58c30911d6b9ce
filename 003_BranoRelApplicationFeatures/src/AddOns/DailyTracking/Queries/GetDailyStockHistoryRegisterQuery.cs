/*
 * Builds a day-by-day stock register for one company over an inclusive date range. It loads the
 * company's stock items, item groups, item preferences and daily stock logs, then walks each item
 * across every day column. Each cell holds that day's logged quantity, or zero if none was logged.
 * Cells are summed into raw-material or other totals by the item's type, which comes from its
 * preference or is guessed from its name. Rows are split by type and sorted by item name.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.AddOns.DailyTracking.Dtos;
using BranoRel.Domain.Entities.AddOns;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.AddOns.DailyTracking.Queries;

/// <summary>
/// OnlyFavourites defaults to true, so items whose preference is not marked favourite are left out
/// unless the caller passes false.
/// </summary>
public record GetDailyStockHistoryRegisterQuery(
    Guid CompanyId,
    DateOnly StartDate,
    DateOnly EndDate,
    bool OnlyFavourites = true)
    : IRequest<DailyStockHistoryRegisterDto>, ICompanyScopedRequest;

public class GetDailyStockHistoryRegisterQueryHandler : IRequestHandler<GetDailyStockHistoryRegisterQuery, DailyStockHistoryRegisterDto>
{
    private readonly IApplicationDbContext _db;

    public GetDailyStockHistoryRegisterQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<DailyStockHistoryRegisterDto> Handle(GetDailyStockHistoryRegisterQuery request, CancellationToken cancellationToken)
    {
        var stockItems = await _db.StockItems
            .AsNoTracking()
            .Where(s => s.CompanyId == request.CompanyId)
            .ToListAsync(cancellationToken);

        var groups = await _db.StockItemGroups
            .AsNoTracking()
            .Where(g => g.CompanyId == request.CompanyId)
            .ToListAsync(cancellationToken);

        var groupMap = groups.ToDictionary(g => g.Id, g => g.Name);

        var prefs = await _db.AddOnItemPreferences
            .AsNoTracking()
            .Where(p => p.CompanyId == request.CompanyId)
            .ToListAsync(cancellationToken);

        // ToDictionary throws on a duplicate key, so each stock item may have at most one
        // preference row per company.
        var prefMap = prefs.ToDictionary(p => p.StockItemId);

        var stockLogs = await _db.AddOnDailyStocks
            .AsNoTracking()
            .Where(d => d.CompanyId == request.CompanyId && d.Date >= request.StartDate && d.Date <= request.EndDate)
            .ToListAsync(cancellationToken);

        // When several logs share a date and item, only the first one in the group is used.
        var closingMap = stockLogs
            .GroupBy(d => (d.Date, d.StockItemId))
            .ToDictionary(g => g.Key, g => g.First().StockQuantity);

        var columns = new List<DailyStockHistoryRegisterColumnDto>();
        // Both ends are inclusive, so 1st to 3rd gives three columns; an EndDate before StartDate
        // gives no columns and empty totals.
        for (var day = request.StartDate; day <= request.EndDate; day = day.AddDays(1))
        {
            columns.Add(new DailyStockHistoryRegisterColumnDto(day, day.ToString("dd-MM-yyyy")));
        }

        var rawItemRows = new List<DailyStockHistoryItemRowDto>();
        var preformItemRows = new List<DailyStockHistoryItemRowDto>();
        // Every column starts at zero so the item loop can add to it without checking for the key.
        var rawTotals = columns.ToDictionary(c => c.Date, _ => 0m);
        var preformTotals = columns.ToDictionary(c => c.Date, _ => 0m);

        foreach (var item in stockItems)
        {
            prefMap.TryGetValue(item.Id, out var pref);
            var isFavourite = pref?.IsFavourite ?? false;
            if (request.OnlyFavourites && !isFavourite)
            {
                continue; // Hide non-favourite items if OnlyFavourites is true
            }

            string? groupName = item.ItemGroupId.HasValue && groupMap.TryGetValue(item.ItemGroupId.Value, out var gName)
                ? gName
                : null;

            // Without a preference the type is guessed from the item name.
            var itemType = pref?.ItemType ?? GuessItemType(item.Name);
            var itemValues = new Dictionary<DateOnly, decimal>();
            decimal openingStock = 0;

            foreach (var col in columns)
            {
                var closing = closingMap.TryGetValue((col.Date, item.Id), out var qty) ? qty : 0m;
                // openingStock ends as the last positive quantity in the range; values 5, 0, 3, 0
                // leave it at 3, and it stays 0 if none is positive.
                if (closing > 0)
                {
                    openingStock = closing;
                }
                itemValues[col.Date] = closing;

                if (itemType == AddOnItemType.RawMaterial)
                {
                    rawTotals[col.Date] += closing;
                }
                else
                {
                    preformTotals[col.Date] += closing;
                }
            }

            var row = new DailyStockHistoryItemRowDto(
                item.Id,
                item.Name,
                item.ItemGroupId,
                groupName,
                itemType,
                isFavourite,
                itemValues,
                openingStock);

            // Any type other than RawMaterial goes to the preform rows, matching how totals were
            // split above.
            if (itemType == AddOnItemType.RawMaterial)
            {
                rawItemRows.Add(row);
            }
            else
            {
                preformItemRows.Add(row);
            }
        }

        return new DailyStockHistoryRegisterDto(
            request.StartDate,
            request.EndDate,
            columns,
            rawItemRows.OrderBy(r => r.ItemName).ToList(),
            preformItemRows.OrderBy(r => r.ItemName).ToList(),
            rawTotals,
            preformTotals);
    }

    /// <summary>
    /// Matches substrings case-insensitively, so a name like "Capsule" also counts as raw through
    /// "cap"; names with none of the words become Other.
    /// </summary>
    private static AddOnItemType GuessItemType(string itemName)
    {
        var lower = itemName.ToLowerInvariant();
        if (lower.Contains("raw") || lower.Contains("lable") || lower.Contains("label") ||
            lower.Contains("preform") || lower.Contains("shrink") || lower.Contains("cap") ||
            lower.Contains("glue") || lower.Contains("roll"))
        {
            return AddOnItemType.RawMaterial;
        }
        return AddOnItemType.Other;
    }
}
