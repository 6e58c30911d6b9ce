using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.AddOns.Targets.Dtos;
using MediatR;
using Microsoft.EntityFrameworkCore;
using System.Text.RegularExpressions;

namespace BranoRel.Application.Features.AddOns.Targets.Queries
{
    public partial class GetMonthlyTargetSetupQueryHandler : MediatR.IRequestHandler<GetMonthlyTargetSetupQuery, MonthlyTargetSetupDto>
    {
        private readonly IApplicationDbContext _db;

        public GetMonthlyTargetSetupQueryHandler(IApplicationDbContext db)
        {
            _db = db;
        }

        public async Task<MonthlyTargetSetupDto> Handle(GetMonthlyTargetSetupQuery request, CancellationToken cancellationToken)
        {
            // Loads the saved plan for the month with its lines; stock items and groups are then
            // read in full once so every cost lookup below works in memory with no further
            // queries.
            var handler = await _db.MonthlyTargetSetups
                .Include(h => h.Lines)
                .FirstOrDefaultAsync(x => x.Year == request.Year && x.Month == request.Month, cancellationToken);

            var stockItems = await _db.StockItems.ToListAsync(cancellationToken);
            var stockGroups = await _db.StockItemGroups.ToListAsync(cancellationToken);

            if (handler != null)
            {
                var linesDto = new List<MonthlyTargetLineDto>();
                foreach (var line in handler.Lines)
                {
                    var historicCost = line.HistoricalProductionCost;
                    // A stored cost of zero or less counts as unset and is re-estimated from
                    // current stock rates, so the returned cost can differ from what was saved.
                    if (historicCost <= decimal.Zero)
                    {
                        historicCost = GetPresentCostFromCoreDb(line.Category, line.StockItemId, line.StockItemGroupId, stockItems, stockGroups);
                    }

                    linesDto.Add(new MonthlyTargetLineDto(
                        line.Id,
                        line.Category,
                        line.StockItemId,
                        line.StockItemGroupId,
                        line.YarnQty,
                        line.WagesQty,
                        line.TargetProductionValue,
                        line.TargetProfit,
                        historicCost
                    ));
                }

                return new MonthlyTargetSetupDto(
                    handler.Id,
                    handler.Year,
                    handler.Month,
                    handler.TargetProductionValue,
                    handler.TargetProfit,
                    handler.IsDisabled,
                    handler.CreatedAt,
                    handler.OwnerId,
                    linesDto
                );
            }
            else
            {
                // With no saved plan, the default lines carry no ids, and the header has no id or
                // owner, so the caller can tell the plan has never been saved.
                var linesDto = new List<MonthlyTargetLineDto>();
                var categories = new[] { "Cotton 20 Count", "Cotton 24 Count", "Poly Yarn", "AC Yarn", "Blended Yarn" };

                foreach (var cat in categories)
                {
                    var presentCost = GetPresentCostFromCoreDb(cat, null, null, stockItems, stockGroups);
                    // Default target value is 1000 units at the estimated cost, e.g. a cost of 250
                    // gives 250000; it is 0 when no cost can be found.
                    var targetProdVal = 1000m * presentCost;

                    linesDto.Add(new MonthlyTargetLineDto(
                        null,
                        cat,
                        null,
                        null,
                        1000m,
                        0m,
                        targetProdVal,
                        0m,
                        presentCost
                    ));
                }

                return new MonthlyTargetSetupDto(
                    null,
                    request.Year,
                    request.Month,
                    0m,
                    0m,
                    false,
                    DateTime.Now,
                    null,
                    linesDto
                );
            }
        }

        /// <summary>
        /// Tries sources in a fixed order and returns the first positive rate, purchase rate before
        /// opening rate at each step; returns 0 when nothing matches.
        /// </summary>
        public static decimal GetPresentCostFromCoreDb(
            string categoryOrItemName,
            Guid? stockItemId,
            Guid? stockItemGroupId,
            List<Domain.Entities.Inventory.StockItem> stockItems,
            List<Domain.Entities.Inventory.StockItemGroup> stockGroups)
        {
            // 1. Exact item ID match
            if (stockItemId.HasValue)
            {
                // If the id matches but both rates are zero, lookup falls through to the
                // name-based steps rather than stopping.
                var exactItem = stockItems.FirstOrDefault(s => s.Id == stockItemId.Value);
                if (exactItem != null)
                {
                    if (exactItem.PurchaseRate > decimal.Zero) return exactItem.PurchaseRate;
                    if (exactItem.OpeningStockRate > decimal.Zero) return exactItem.OpeningStockRate;
                }
            }

            // 2. Exact name match of the item in StockItems
            var itemByName = stockItems.FirstOrDefault(s => s.Name.Equals(categoryOrItemName, StringComparison.OrdinalIgnoreCase));
            if (itemByName != null)
            {
                if (itemByName.PurchaseRate > decimal.Zero) return itemByName.PurchaseRate;
                if (itemByName.OpeningStockRate > decimal.Zero) return itemByName.OpeningStockRate;
            }

            // 3. Match StockItemGroup and average item rates
            var matchingGroup = stockItemGroupId.HasValue 
                ? stockGroups.FirstOrDefault(g => g.Id == stockItemGroupId.Value)
                : stockGroups.FirstOrDefault(g => g.Name.Equals(categoryOrItemName, StringComparison.OrdinalIgnoreCase));

            if (matchingGroup != null)
            {
                var itemsInGroup = stockItems.Where(s => s.ItemGroupId == matchingGroup.Id).ToList();
                // DefaultIfEmpty keeps Average from throwing on an empty set; the 0 it yields then
                // fails the positive check and lets the next source be tried.
                var avgPurchase = itemsInGroup.Where(s => s.PurchaseRate > decimal.Zero).Select(s => s.PurchaseRate).DefaultIfEmpty(Decimal.Zero).Average();
                if (avgPurchase > decimal.Zero) return avgPurchase;

                var avgOpening = itemsInGroup.Where(s => s.OpeningStockRate > decimal.Zero).Select(s => s.OpeningStockRate).DefaultIfEmpty(Decimal.Zero).Average();
                if (avgOpening > decimal.Zero) return avgOpening;
            }

            // 4. Match count (e.g., extract "20" or "24" from string)
            var match = Regex.Match(categoryOrItemName, @"\d+");
            if (match.Success && !string.IsNullOrEmpty(match.Value))
            {
                var digitStr = match.Value;
                var candidates = stockItems.Where(s => s.Name.Contains(digitStr, StringComparison.OrdinalIgnoreCase)).ToList();
                var avgPurchase = candidates.Where(s => s.PurchaseRate > decimal.Zero).Select(s => s.PurchaseRate).DefaultIfEmpty(Decimal.Zero).Average();
                if (avgPurchase > decimal.Zero) return avgPurchase;

                var avgOpening = candidates.Where(s => s.OpeningStockRate > decimal.Zero).Select(s => s.OpeningStockRate).DefaultIfEmpty(Decimal.Zero).Average();
                if (avgOpening > decimal.Zero) return avgOpening;
            }

            // 5. Fuzzy contains match for names
            var words = categoryOrItemName.Split(new[] { ' ', '-', '_' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(w => w.Length >= 4);

            foreach (var word in words)
            {
                // Unlike the earlier steps, this one never falls back to opening rates.
                var candidates = stockItems.Where(s => s.Name.Contains(word, StringComparison.OrdinalIgnoreCase)).ToList();
                var avgPurchase = candidates.Where(s => s.PurchaseRate > decimal.Zero).Select(s => s.PurchaseRate).DefaultIfEmpty(Decimal.Zero).Average();
                if (avgPurchase > decimal.Zero) return avgPurchase;
            }

            return decimal.Zero;
        }
    }
}
