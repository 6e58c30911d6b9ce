/*
 * Builds the setup view for one month's sales target. It turns the requested month into a
 * first-to-last-day range, loads any target stored for that range, and loads all stock items and
 * groups, mapping each item to its group name. With no target, it returns a blank template of
 * every item and group name. Otherwise it walks the target's items grouped by category name and
 * emits one row per stock item in a matching group, carrying the target's figures. It then totals
 * the expected sales and gross profit across those rows.
 */
using BranoRel.Application.Features.AddOns.Targets.Dtos;
using BranoRel.Domain.Entities.AddOns;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;
using MediatR;

namespace BranoRel.Application.Features.AddOns.Targets.Queries;

public partial class GetMonthlyTargetSetupQueryHandler : IRequestHandler<GetMonthlyTargetSetupQuery, MonthlyTargetSetupDto>
{
    public async Task<MonthlyTargetSetupDto> Handle(GetMonthlyTargetSetupQuery request, CancellationToken cancellationToken)
    {
        // For a February 2024 request, the range is 2024-02-01 to 2024-02-29, because DaysInMonth
        // accounts for leap years; an invalid month or year makes the DateOnly constructor throw.
        DateOnly minDate = new DateOnly(request.Year, request.Month, 1);
        DateOnly maxDate = new DateOnly(request.Year, request.Month, DateTime.DaysInMonth(request.Year, request.Month));

        MonthlyTarget? target = await _monthlyTargetRepository.GetTargetByPeriodAsync(minDate, maxDate, cancellationToken);
        List<StockItem> allStockItems = await _stockItemRepository.GetAllAsync(cancellationToken);
        List<StockItemGroup> stockGroups = await _stockItemGroupRepository.GetAllAsync(cancellationToken);

        // The date bounds are widened to the start of the first day and the last tick of the last
        // day, so entries at any time on the boundary days fall inside the range.
        List<(Guid StockItemId, DateOnly Date, VoucherCategory Category, decimal Qty, decimal TopValue, decimal NetValue, bool IsInward)> transactions 
            = await _voucherQueryRepository.GetTrackableTransactionsAsync(minDate.ToDateTime(TimeOnly.MinValue), maxDate.ToDateTime(TimeOnly.MaxValue), cancellationToken);

        // ToDictionary throws if two loaded groups share an Id.
        Dictionary<Guid, string> stockGroupNamesById = stockGroups.ToDictionary(g => g.Id, g => g.Name);

        if (target is null)
        {
            // Items with no group, or whose group Id is not among the loaded groups, fall under
            // "General"; the names are deduplicated, blanks are dropped and the rest are sorted.
            List<string> allGroups = allStockItems
                .Select(s => s.ItemGroupId.HasValue && stockGroupNamesById.TryGetValue(s.ItemGroupId.Value, out var name) ? name : "General")
                .Distinct()
                .Where(g => !string.IsNullOrWhiteSpace(g))
                .OrderBy(g => g)
                .ToList();

            // Template rows carry no target figures, and a missing unit ratio defaults to 1.
            List<MonthlyTargetItemDetailDto> allItemsFlat = allStockItems.Select(s => new MonthlyTargetItemDetailDto
                {
                    StockItemId = s.Id,
                    ItemName = s.Name,
                    UomFactor = s.UnitRatio ?? 1,
                    AverageCostRate = _stockExecuteTransactionRepository.GetItemAverageCost(s.Guid)
                })
                .ToList();

            return new MonthlyTargetSetupDto
            {
                AllStockItemGroups = allGroups,
                ItemBreakdown = allItemsFlat
            };
        }

        var targetItemsGroupedByName = target.Items.GroupBy(i => i.ItemCategoryName);

        // In this branch the group list holds only the loaded group names, without the "General"
        // fallback used in the template.
        MonthlyTargetSetupDto responseDto = new()
        {
            Id = target.Id,
            AsOfMonth = target.AsOfMonth,
            AsOfYear = target.AsOfYear,
            StatusName = target.TargetStatus.ToString(),
            AllStockItemGroups = stockGroups.Select(g => g.Name).OrderBy(n => n).ToList()
        };

        foreach (var granularGroup in targetItemsGroupedByName)
        {
            string groupName = granularGroup.Key;
            List<MonthlyTargetItem> groupItems = granularGroup.ToList();

            // Group names resolve as in the template and are compared with the category key
            // ignoring case, so the key "tools" picks up items in the group "Tools".
            List<MonthlyTargetItemDetailDto> itemsInGroup = allStockItems
                .Where(s => 
                {
                    string sGroup = s.ItemGroupId.HasValue && stockGroupNamesById.TryGetValue(s.ItemGroupId.Value, out var name) ? name : "General";
                    return sGroup.Equals(groupName, StringComparison.OrdinalIgnoreCase);
                })
                .Select(stockItem => 
                {
                    // A target item matches by stock item Id, or by its category name equalling
                    // the stock item's name ignoring case, and the first match wins. With no
                    // match, the row gets zero figures and uses the stock item's Id as its own Id.
                    var targetItem = groupItems.FirstOrDefault(i => 
                        (stockItem.Id == i.StockItemId) || 
                        (i.ItemCategoryName.Equals(stockItem.Name, StringComparison.OrdinalIgnoreCase)));

                    return new MonthlyTargetItemDetailDto
                    {
                        Id = targetItem?.Id ?? stockItem.Id,
                        StockItemId = stockItem.Id,
                        ItemName = stockItem.Name,
                        PartNo = stockItem.PartNo,
                        TotalInward = targetItem?.TotalInward ?? 0,
                        TotalOutward = targetItem?.TotalOutward ?? 0,
                        ExpectedSalesValue = targetItem?.ExpectedSalesValue ?? 0,
                        ExpectedGpAmount = targetItem?.ExpectedGpAmount ?? 0,
                        UomFactor = stockItem.UnitRatio ?? 1,
                        AverageCostRate = _stockExecuteTransactionRepository.GetItemAverageCost(stockItem.Guid)
                    };
                })
                .ToList();

            responseDto.ItemBreakdown.AddRange(itemsInGroup);
        }

        // The totals cover only the rows emitted above, so stock items outside every target
        // category add nothing.
        responseDto.AllocatedSalesValue = responseDto.ItemBreakdown.Sum(i => i.ExpectedSalesValue);
        responseDto.AllocatedGpAmount = responseDto.ItemBreakdown.Sum(i => i.ExpectedGpAmount);

        return responseDto;
    }
}
