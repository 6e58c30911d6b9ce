/*
 * Saves a batch of monthly targets for one company, creating each month that is missing and
 * updating each one that exists. The company's stock groups and items are loaded once up front,
 * then reused to map each target line to stock by its category name when no mapping is supplied.
 * Each line is matched to an existing line in its month by name, or added as a new one. Nothing is
 * persisted until the single SaveChangesAsync after every month has been processed.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using FluentValidation;
using BranoRel.Domain.Entities.AddOns;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.AddOns.Targets.Dtos;
using System.Text.Json;

namespace BranoRel.Application.Features.AddOns.Targets.Commands;

public class SaveAnnualTargetBatchCommandHandler : IRequestHandler<SaveAnnualTargetBatchCommand, bool>
{
    private readonly IApplicationDbContext _db;

    public SaveAnnualTargetBatchCommandHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<bool> Handle(SaveAnnualTargetBatchCommand request, CancellationToken cancellationToken)
    {
        // Loaded once without tracking and reused for every line in the batch as the pool for
        // category matching, instead of querying per line.
        var stockGroups = await _db.StockItemGroups.AsNoTracking().Where(g => g.CompanyId == request.CompanyId).ToListAsync(cancellationToken);
        var stockItems = await _db.StockItems.AsNoTracking().Where(s => s.CompanyId == request.CompanyId).ToListAsync(cancellationToken);

        foreach (var mTarget in request.MonthlyTargets)
        {
            // Items are included because existing lines are matched in memory further down. A
            // target is keyed by company, year and month, and request.Granularity is only applied
            // when a target is created, since the update call does not take it.
            var monthlyTarget = await _db.MonthlyTargets
                .Include(x => x.Items)
                .FirstOrDefaultAsync(x => x.CompanyId == request.CompanyId 
                    && x.Year == mTarget.Year && x.Month == mTarget.Month, cancellationToken);

            // An explicit JSON string wins. The dictionary is serialized only when that string is
            // null or empty and the dictionary has entries, so "" with {"Rent": 500} stores the
            // serialized dictionary, while an empty dictionary leaves the value as given.
            var customOverheadsJson = mTarget.CustomOverheadsJson;
            if (string.IsNullOrEmpty(customOverheadsJson) && mTarget.CustomOverheads != null && mTarget.CustomOverheads.Count > 0)
            {
                customOverheadsJson = JsonSerializer.Serialize(mTarget.CustomOverheads);
            }

            if (monthlyTarget == null)
            {
                monthlyTarget = new MonthlyTarget(
                    request.CompanyId,
                    mTarget.Year,
                    mTarget.Month,
                    request.Granularity,
                    mTarget.ExpectedLabourCost,
                    mTarget.ExpectedElectricityCost,
                    mTarget.ExpectedOtherExpenses,
                    mTarget.ExpectedGroupExpenses,
                    customOverheadsJson
                );
                _db.MonthlyTargets.Add(monthlyTarget);
            }
            else
            {
                monthlyTarget.UpdateExpectedBudgets(
                    mTarget.ExpectedLabourCost,
                    mTarget.ExpectedElectricityCost,
                    mTarget.ExpectedOtherExpenses,
                    mTarget.ExpectedGroupExpenses,
                    customOverheadsJson
                );
            }

            foreach (var item in mTarget.Items)
            {
                // Lines with no category name are skipped, because the name is both the key for
                // existing lines and the input for auto-mapping.
                if (string.IsNullOrWhiteSpace(item.ItemCategoryName))
                    continue;

                Guid? stockGroupId = item.StockItemGroupId;
                Guid? stockItemId = item.StockItemId;

                // Auto-resolve mappings if not explicitly provided
                if (!stockGroupId.HasValue && !stockItemId.HasValue)
                {
                    // Resolution only runs when neither id was supplied. A matching group takes
                    // precedence, and only when none matches is the first matching stock item
                    // used, so at most one id gets set here.
                    var matchedGroup = TargetCategoryMatcher.FindMatchingGroup(item.ItemCategoryName, stockGroups);
                    if (matchedGroup != null)
                    {
                        stockGroupId = matchedGroup.Id;
                    }
                    else
                    {
                        var matchedItems = TargetCategoryMatcher.FindMatchingItems(item.ItemCategoryName, stockItems);
                        if (matchedItems.Count > 0)
                        {
                            stockItemId = matchedItems[0].Id;
                        }
                    }
                }

                // Matching uses the trimmed name, ignores case and skips soft-deleted lines, so "
                // Flour" and "flour" update the same line.
                var existingItem = monthlyTarget.Items.FirstOrDefault(x => !x.IsDeleted && string.Equals(x.ItemCategoryName.Trim(), item.ItemCategoryName.Trim(), StringComparison.OrdinalIgnoreCase));

                if (existingItem != null)
                {
                    // Overwrites the stored mapping ids with the resolved values, which are null
                    // when nothing was supplied or matched.
                    existingItem.Update(
                        item.TargetSalesQuantity,
                        item.AvgSellingPrice,
                        item.AvgCostRate,
                        item.ExpectedGpPercent,
                        item.TargetProductionQuantity,
                        stockItemId,
                        stockGroupId
                    );
                }
                else
                {
                    // The name is trimmed so stored names stay consistent with the trimmed
                    // comparison above.
                    var newItem = monthlyTarget.AddItem(
                        item.ItemCategoryName.Trim(),
                        item.TargetSalesQuantity,
                        item.AvgSellingPrice,
                        item.AvgCostRate,
                        item.ExpectedGpPercent,
                        item.TargetProductionQuantity,
                        stockItemId,
                        stockGroupId
                    );
                    // Registered with the context explicitly so the new line is inserted on save.
                    _db.MonthlyTargetItems.Add(newItem);
                }
            }
        }

        await _db.SaveChangesAsync(cancellationToken);
        // Returns true whenever saving completes, and exceptions propagate to the caller.
        return true;
    }
}
