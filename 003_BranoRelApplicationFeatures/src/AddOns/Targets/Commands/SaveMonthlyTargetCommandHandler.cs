/*
 * Creates or updates one company's monthly target, found by company, year and month, along with
 * its category items, then returns the saved setup with computed totals. Custom overheads arrive
 * either as JSON text or as a dictionary that is serialized to JSON. Items sent without ids are
 * linked through TargetCategoryMatcher, first to a stock group and otherwise to a stock item.
 * Request items are paired with stored items by name. After one save, sales and gross profit are
 * summed over the items and set against the fixed budgets plus the parsed custom overheads.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.AddOns.Targets.Dtos;
using BranoRel.Domain.Entities.AddOns;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.AddOns.Targets.Commands;

public class SaveMonthlyTargetCommandHandler(IApplicationDbContext db)
    : IRequestHandler<SaveMonthlyTargetCommand, MonthlyTargetSetupDto>
{
    public async Task<MonthlyTargetSetupDto> Handle(SaveMonthlyTargetCommand request, CancellationToken cancellationToken)
    {
        // JSON text wins: the dictionary is serialized only when the JSON is null or empty and the
        // dictionary has at least one entry, so an empty dictionary leaves customJson as it came.
        var customJson = request.CustomOverheadsJson;
        if (string.IsNullOrEmpty(customJson) && request.CustomOverheads != null && request.CustomOverheads.Count > 0)
        {
            customJson = System.Text.Json.JsonSerializer.Serialize(request.CustomOverheads);
        }

        // Items are loaded with the header so the name matching and the totals below can see the
        // stored items.
        var existing = await db.MonthlyTargets
            .Include(x => x.Items)
            .FirstOrDefaultAsync(x => x.CompanyId == request.CompanyId && x.Year == request.Year && x.Month == request.Month, cancellationToken);

        if (existing is null)
        {
            existing = new MonthlyTarget(request.CompanyId, request.Year, request.Month, request.Granularity, request.ExpectedLabourCost, request.ExpectedElectricityCost, request.ExpectedOtherExpenses, request.ExpectedGroupExpenses, customJson, request.ElectricityLedgerId);
            db.MonthlyTargets.Add(existing);
        }
        else
        {
            existing.UpdateExpectedBudgets(request.ExpectedLabourCost, request.ExpectedElectricityCost, request.ExpectedOtherExpenses, request.ExpectedGroupExpenses, customJson, request.ElectricityLedgerId);
        }

        // The company's groups and stock items are loaded once, untracked, so each request item is
        // matched in memory and not through a query of its own.
        var stockGroups = await db.StockItemGroups
            .AsNoTracking()
            .Where(g => g.CompanyId == request.CompanyId)
            .ToListAsync(cancellationToken);

        var stockItems = await db.StockItems
            .AsNoTracking()
            .Where(s => s.CompanyId == request.CompanyId)
            .ToListAsync(cancellationToken);

        foreach (var item in request.Items)
        {
            // Items with blank names are neither added nor updated.
            if (string.IsNullOrWhiteSpace(item.ItemCategoryName)) continue;
            
            var resolvedGroupId = item.StockItemGroupId;
            var resolvedItemId = item.StockItemId;

            // Matching runs only when neither id was supplied, and a group match takes priority.
            // If no group matches and several stock items do, only the first is used.
            if (!resolvedGroupId.HasValue && !resolvedItemId.HasValue)
            {
                var matchedGroup = TargetCategoryMatcher.FindMatchingGroup(item.ItemCategoryName, stockGroups);
                if (matchedGroup != null)
                {
                    resolvedGroupId = matchedGroup.Id;
                }
                else
                {
                    var matchedItems = TargetCategoryMatcher.FindMatchingItems(item.ItemCategoryName, stockItems);
                    if (matchedItems.Count > 0)
                    {
                        resolvedItemId = matchedItems[0].Id;
                    }
                }
            }

            // Names are compared trimmed and ignoring case, and soft-deleted items are skipped, so
            // " Bread " updates a stored "bread". Stored items missing from the request are left
            // unchanged.
            var existingItem = existing.Items.FirstOrDefault(x => !x.IsDeleted && string.Equals(x.ItemCategoryName.Trim(), item.ItemCategoryName.Trim(), StringComparison.OrdinalIgnoreCase));
            if (existingItem != null)
            {
                existingItem.Update(item.TargetSalesQuantity, item.AvgSellingPrice, item.AvgCostRate, item.ExpectedGpPercent, item.TargetProductionQuantity, resolvedItemId, resolvedGroupId);
            }
            else
            {
                var newItem = existing.AddItem(item.ItemCategoryName.Trim(), item.TargetSalesQuantity, item.AvgSellingPrice, item.AvgCostRate, item.ExpectedGpPercent, item.TargetProductionQuantity, resolvedItemId, resolvedGroupId);
                // The new item is also added to the context so it is inserted when the changes are
                // saved.
                db.MonthlyTargetItems.Add(newItem);
            }
        }

        // A single save writes the header and every item change together.
        await db.SaveChangesAsync(cancellationToken);

        // Parse customized overhead sum
        Dictionary<string, decimal>? customDict = null;
        decimal customOverheadSum = 0;
        // The stored JSON is read rather than the request's. If deserialization throws, the
        // exception is swallowed, customDict stays null and the custom sum stays 0.
        if (!string.IsNullOrWhiteSpace(existing.CustomOverheadsJson))
        {
            try
            {
                customDict = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, decimal>>(existing.CustomOverheadsJson);
                if (customDict != null)
                {
                    customOverheadSum = customDict.Values.Sum();
                }
            }
            catch { }
        }

        var totalSales = existing.Items.Sum(i => i.ExpectedSalesValue);
        var totalGpAmount = existing.Items.Sum(i => i.ExpectedGpAmount);
        // For example, labour 1000, electricity 500, other 200 and group 300 with custom
        // {"Rent":400} give an expense of 2400. A gross profit of 5000 then yields a net profit of
        // 2600.
        var totalExpense = existing.ExpectedLabourCost + existing.ExpectedElectricityCost + existing.ExpectedOtherExpenses + existing.ExpectedGroupExpenses + customOverheadSum;
        var totalNetProfit = totalGpAmount - totalExpense;

        var itemDtos = existing.Items.Select(i => new MonthlyTargetItemDetailDto(
            i.Id,
            i.ItemCategoryName,
            i.StockItemId,
            i.StockItemGroupId,
            i.TargetSalesQuantity,
            i.AvgSellingPrice,
            i.AvgCostRate,
            i.ExpectedSalesValue,
            i.ExpectedGpPercent,
            i.ExpectedGpAmount,
            i.TargetProductionQuantity,
            null,  // Skip heavy historical query fetch on update
            0      // Skip heavy current stock fetch on update
        )).ToList();

        return new MonthlyTargetSetupDto(
            existing.Id,
            existing.CompanyId,
            existing.Year,
            existing.Month,
            existing.Granularity,
            existing.ExpectedLabourCost,
            existing.ExpectedElectricityCost,
            existing.ExpectedOtherExpenses,
            existing.ExpectedGroupExpenses,
            totalExpense,
            totalSales,
            totalGpAmount,
            totalNetProfit,
            existing.ActualLabourCost,
            existing.ActualElectricityCost,
            existing.ActualOtherExpenses,
            existing.ActualGroupExpenses,
            itemDtos,
            existing.CustomOverheadsJson,
            customDict,
            null,
            null
        );
    }
}
