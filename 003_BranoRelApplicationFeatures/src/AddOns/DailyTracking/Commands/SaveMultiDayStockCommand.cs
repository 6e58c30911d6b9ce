/*
 * Saves stock rows that span several dates in one batch. Input rows are collapsed to one per date
 * and item, then matched against stored rows for those dates. Matched rows are updated, and the
 * rest are inserted with a rate chosen by a fallback chain. Everything is committed once, and the
 * result reports counts plus the sorted affected dates.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.AddOns;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.AddOns.DailyTracking.Commands;

/// <summary>
/// OrderedQuantity defaults to 0 and AvgRate to null, which the handler treats as no rate given.
/// </summary>
public record MultiDayStockRowInput(
    DateOnly Date,
    Guid StockItemId,
    decimal StockQuantity,
    decimal OrderedQuantity = 0m,
    decimal? AvgRate = null,
    string? Notes = null);

public record SaveMultiDayStockCommand(
    Guid CompanyId,
    List<MultiDayStockRowInput> Items) : IRequest<SaveMultiDayStockResultDto>, ICompanyScopedRequest;

/// <summary>
/// TotalProcessed counts rows after deduplication, so it equals TotalInserted plus TotalUpdated,
/// and AffectedDates are ascending yyyy-MM-dd strings.
/// </summary>
public record SaveMultiDayStockResultDto(
    int TotalProcessed,
    int TotalInserted,
    int TotalUpdated,
    List<string> AffectedDates);

public class SaveMultiDayStockCommandHandler : IRequestHandler<SaveMultiDayStockCommand, SaveMultiDayStockResultDto>
{
    private readonly IApplicationDbContext _db;
    public SaveMultiDayStockCommandHandler(IApplicationDbContext db) { _db = db; }

    public async Task<SaveMultiDayStockResultDto> Handle(SaveMultiDayStockCommand request, CancellationToken cancellationToken)
    {
        // Empty or null input returns all zeros without querying the database.
        if (request.Items is null || request.Items.Count == 0)
            return new SaveMultiDayStockResultDto(0, 0, 0, new List<string>());

        // Deduplicate items keeping the LAST occurrence
        var groupedInput = request.Items
            .GroupBy(i => (i.Date, i.StockItemId))
            .Select(g => g.Last())
            .ToList();

        // These lists feed the Contains filters below, so each query fetches only the dates and
        // items that appear in the batch.
        var distinctDates = groupedInput.Select(i => i.Date).Distinct().ToList();
        var stockItemIds  = groupedInput.Select(i => i.StockItemId).Distinct().ToList();

        // 1. Fetch existing daily stocks
        var existingList = await _db.AddOnDailyStocks
            .Where(d => d.CompanyId == request.CompanyId && distinctDates.Contains(d.Date))
            .ToListAsync(cancellationToken);

        // The query filters by date only, so the map holds every stored row of those dates for the
        // company, and ToDictionary throws if two stored rows share a date and item.
        var existingMap = existingList.ToDictionary(d => (d.Date, d.StockItemId));

        // 2. Fetch item preferences (standard cost rates)
        var itemPreferences = await _db.AddOnItemPreferences
            .AsNoTracking()
            .Where(p => p.CompanyId == request.CompanyId && stockItemIds.Contains(p.StockItemId))
            .ToDictionaryAsync(p => p.StockItemId, cancellationToken);

        // 3. Fetch stock items (purchase rates)
        var stockItems = await _db.StockItems
            .AsNoTracking()
            .Where(s => s.CompanyId == request.CompanyId && stockItemIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, cancellationToken);

        int totalInserted = 0;
        int totalUpdated = 0;

        // 4. Process each input row
        foreach (var input in groupedInput)
        {
            if (existingMap.TryGetValue((input.Date, input.StockItemId), out var existing))
            {
                // Only a positive input rate replaces the stored one; null, zero or negative keeps
                // it, so a stored 8 with input 0 stays 8.
                var avg = input.AvgRate > 0 ? input.AvgRate.Value : existing.AvgRate;
                existing.UpdateStock(input.StockQuantity, input.OrderedQuantity, avg, input.Notes);
                totalUpdated++;
            }
            else
            {
                // For a new row the rate is a positive input rate, else a positive standard cost
                // preference, else the item's purchase rate if positive or its sales rate. If none
                // applies, it is 0; for example, null input, preference 0, purchase 0 and sales 15
                // give 15.
                decimal avg = 0;
                if (input.AvgRate.HasValue && input.AvgRate.Value > 0)
                {
                    avg = input.AvgRate.Value;
                }
                else if (itemPreferences.TryGetValue(input.StockItemId, out var pref) && pref.StandardCostRate > 0)
                {
                    avg = pref.StandardCostRate;
                }
                else if (stockItems.TryGetValue(input.StockItemId, out var stock))
                {
                    avg = stock.PurchaseRate > 0 ? stock.PurchaseRate : stock.SalesRate;
                }

                var newEntity = new AddOnDailyStock(
                    request.CompanyId,
                    input.Date,
                    input.StockItemId,
                    input.StockQuantity,
                    input.OrderedQuantity,
                    avg,
                    input.Notes);
                _db.AddOnDailyStocks.Add(newEntity);
                totalInserted++;
            }
        }

        // One SaveChanges commits all updates and inserts of the batch together.
        await _db.SaveChangesAsync(cancellationToken);

        var affectedDatesStrings = distinctDates
            .OrderBy(d => d)
            .Select(d => d.ToString("yyyy-MM-dd"))
            .ToList();

        return new SaveMultiDayStockResultDto(groupedInput.Count, totalInserted, totalUpdated, affectedDatesStrings);
    }
}
