/*
 * Builds the monthly target setup view for one company and month by reading the saved monthly
 * target with its lines, the company's stock items and groups, and posted voucher item lines from
 * the same month last year and from the previous month. Depending on the requested granularity it
 * makes one row per stock group name or one row per stock item. Each row carries saved target
 * values or defaults, historical figures from ComputeHistorical and a present cost from
 * GetPresentCostFromCoreDb. The rows are then totalled, fixed and custom JSON overheads give
 * expenses and net profit, and the electricity ledger name is looked up; every query is read-only
 * and no-tracking.
 */
using System.Text.Json;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.AddOns.Targets.Dtos;
using BranoRel.Domain.Entities.AddOns;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using System.Text.RegularExpressions;

namespace BranoRel.Application.Features.AddOns.Targets.Queries
{
    public partial class GetMonthlyTargetSetupQueryHandler : MediatR.IRequestHandler<GetMonthlyTargetSetupQuery, MonthlyTargetSetupDto>
    {
        /// <summary>
        /// Database context supplied by the constructor; each query in Handle goes through it.
        /// </summary>
        private readonly IApplicationDbContext _db;

        public GetMonthlyTargetSetupQueryHandler(IApplicationDbContext db)
        {
            _db = db;
        }

        /// <summary>
        /// Loads all inputs up front and then works in memory, so the row-building loops send no
        /// further database queries except the one ledger lookup at the end.
        /// </summary>
        public async Task<MonthlyTargetSetupDto> Handle(GetMonthlyTargetSetupQuery request, CancellationToken cancellationToken)
        {
            // Null when no target has been saved for this company, year and month; every saved
            // value further down then falls back to a default, and rows are still built from
            // master data.
            var target = await _db.MonthlyTargets
                .AsNoTracking()
                .Include(x => x.Items)
                .FirstOrDefaultAsync(x => x.CompanyId == request.CompanyId && x.Year == request.Year && x.Month == request.Month, cancellationToken);

            // The DateOnly constructor throws ArgumentOutOfRangeException for a month outside 1 to
            // 12, so a bad request fails here.
            var currentMonthStart = new DateOnly(request.Year, request.Month, 1);
            var currentMonthEnd = currentMonthStart.AddMonths(1).AddDays(-1);

            // Same calendar month one year earlier; the end is the last day of that month, so a
            // leap-year February ends on the 29th.
            var lastYearStart = currentMonthStart.AddYears(-1);
            var lastYearEnd = lastYearStart.AddMonths(1).AddDays(-1);

            // For month 1 this steps back to month 12 of the previous year, because AddMonths
            // rolls the year over.
            var lastMonthStart = currentMonthStart.AddMonths(-1);
            var lastMonthEnd = lastMonthStart.AddMonths(1).AddDays(-1);

            var stockItems = await _db.StockItems.AsNoTracking()
                .Where(s => s.CompanyId == request.CompanyId)
                .ToListAsync(cancellationToken);

            var stockGroups = await _db.StockItemGroups.AsNoTracking()
                .Where(g => g.CompanyId == request.CompanyId)
                .ToListAsync(cancellationToken);

            var stockGroupNamesById = stockGroups.ToDictionary(g => g.Id, g => g.Name);
            // These bounds span both comparison months, so the voucher query below loads every day
            // from the start of last year's month to the end of the previous month, about a year
            // of lines, and ComputeHistorical later narrows them to the two windows.
            var minDate = lastYearStart < lastMonthStart ? lastYearStart : lastMonthStart;
            var maxDate = lastYearEnd > lastMonthEnd ? lastYearEnd : lastMonthEnd;

            // Flattens posted vouchers into one anonymous row per item line with the voucher date
            // and type category attached; vouchers without item lines are left out.
            var historicalVchs = await _db.Vouchers.AsNoTracking()
                .Include(v => v.VoucherType)
                .Include(v => v.ItemLines)
                .Where(v => v.CompanyId == request.CompanyId
                         && v.Status == VoucherStatus.Posted
                         && v.VoucherDate >= minDate && v.VoucherDate <= maxDate
                         && v.ItemLines.Any())
                .SelectMany(v => v.ItemLines.Select(il => new { 
                    StockItemId = il.StockItemId, 
                    VoucherDate = v.VoucherDate, 
                    Category = v.VoucherType.Category,
                    Quantity = il.Quantity,
                    Rate = il.Rate,
                    Amount = il.Amount,
                    IsInward = il.IsInward
                }))
                .ToListAsync(cancellationToken);

            // Rows are added in the order of the group names or the stock items, and the totals
            // further down sum these rows.
            var itemDetails = new List<MonthlyTargetItemDetailDto>();
            if (request.Granularity == TargetGranularity.Group)
            {
                // Find all Stock Groups in Master
                var groupNames = stockGroups.Select(g => g.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            
                // If no master groups, fallback to extracting unique item categories from stock items
                if (groupNames.Count == 0)
                {
                    groupNames = stockItems.Select(GetFallbackGroup).Distinct().ToList();
                }

                // GetFallbackGroup never returns an empty name, so the list can only still be
                // empty here when the company has no stock items at all.
                if (groupNames.Count == 0) groupNames.Add("General");
            
                // Include any groups already assigned to saved target items
                if (target != null) {
                    // Adds saved line names missing from the list, ignoring case, so a saved
                    // target row still appears after its group leaves the master data.
                    foreach (var it in target.Items) {
                        if (!groupNames.Contains(it.ItemCategoryName, StringComparer.OrdinalIgnoreCase)) groupNames.Add(it.ItemCategoryName);
                    }
                }

                foreach (var groupName in groupNames)
                {
                    // An item counts toward the group when its own category matches the name or
                    // its ItemGroupId equals the id of the first master group with that name; a
                    // name that exists only on saved lines can match by category alone.
                    var stockIdsInGroup = stockItems.Where(s => GetFallbackGroup(s).Equals(groupName, StringComparison.OrdinalIgnoreCase) || 
                                                               (stockGroups.FirstOrDefault(sg => sg.Name.Equals(groupName, StringComparison.OrdinalIgnoreCase))?.Id == s.ItemGroupId))
                                                    .Select(s => s.Id)
                                                    .ToHashSet();
                
                    var groupEntity = stockGroups.FirstOrDefault(g => g.Name.Equals(groupName, StringComparison.OrdinalIgnoreCase));
                    // No stock item id is passed in group mode, so the historical result
                    // identifies the row by group name and group id.
                    var hData = ComputeHistorical(groupName, null, groupEntity?.Id, stockIdsInGroup, historicalVchs, lastYearStart, lastYearEnd, lastMonthStart, lastMonthEnd);
                
                    // Find saved details targeting this group category name
                    var savedItem = target?.Items.FirstOrDefault(i => i.ItemCategoryName.Equals(groupName, StringComparison.OrdinalIgnoreCase));
                
                    // Present Cost from Core DB
                    var presentCost = GetPresentCostFromCoreDb(groupName, null, groupEntity?.Id, stockItems, stockGroups);

                    // Values come from the matching saved line, or 0 when there is none, except
                    // the expected GP percent, which defaults to 25.
                    itemDetails.Add(new MonthlyTargetItemDetailDto(
                        savedItem?.Id,
                        groupName,
                        null,
                        groupEntity?.Id,
                        savedItem?.TargetSalesQuantity ?? 0m,
                        savedItem?.AvgSellingPrice ?? 0m,
                        savedItem?.AvgCostRate ?? 0m,
                        savedItem?.ExpectedSalesValue ?? 0m,
                        savedItem?.ExpectedGpPercent ?? 25m,
                        savedItem?.ExpectedGpAmount ?? 0m,
                        savedItem?.TargetProductionQuantity ?? 0m,
                        hData,
                        Math.Round(presentCost, 2, MidpointRounding.AwayFromZero)
                    ));
                }
            }
            else
            {
                // One line per stock item
                foreach (var stockItem in stockItems)
                {
                    // A one-element set lets ComputeHistorical use the same filtering for a single
                    // item as for a group.
                    var stockIdsInGroup = new HashSet<Guid> { stockItem.Id };
                    var hData = ComputeHistorical(stockItem.Name, stockItem.Id, stockItem.ItemGroupId, stockIdsInGroup, historicalVchs, lastYearStart, lastYearEnd, lastMonthStart, lastMonthEnd);
                    // The first saved line that has this item's id or the same name ignoring case
                    // is used, so a line saved in group mode can attach to an item with that name.
                    var savedItem = target?.Items.FirstOrDefault(i => (i.StockItemId == stockItem.Id) || i.ItemCategoryName.Equals(stockItem.Name, StringComparison.OrdinalIgnoreCase));
                
                    // Present Cost from Core DB
                    var presentCost = GetPresentCostFromCoreDb(stockItem.Name, stockItem.Id, stockItem.ItemGroupId, stockItems, stockGroups);
                
                    itemDetails.Add(new MonthlyTargetItemDetailDto(
                        savedItem?.Id,
                        stockItem.Name,
                        stockItem.Id,
                        stockItem.ItemGroupId,
                        savedItem?.TargetSalesQuantity ?? 0m,
                        savedItem?.AvgSellingPrice ?? 0m,
                        savedItem?.AvgCostRate ?? 0m,
                        savedItem?.ExpectedSalesValue ?? 0m,
                        savedItem?.ExpectedGpPercent ?? 25m,
                        savedItem?.ExpectedGpAmount ?? 0m,
                        savedItem?.TargetProductionQuantity ?? 0m,
                        hData,
                        Math.Round(presentCost, 2, MidpointRounding.AwayFromZero)
                    ));
                }
            }

            // Dynamic Custom Overheads
            Dictionary<string, decimal>? customOverheads = null;
            // Stays zero, with customOverheads left null, when no JSON is saved or it cannot be
            // read as a name-to-amount map.
            decimal customOverheadsSum = 0m;
        
            if (!string.IsNullOrWhiteSpace(target?.CustomOverheadsJson))
            {
                try {
                    // A stored value such as {"Rent": 500, "Water": 120} becomes a map whose
                    // values sum to 620.
                    customOverheads = JsonSerializer.Deserialize<Dictionary<string, decimal>>(target.CustomOverheadsJson);
                    if (customOverheads != null) customOverheadsSum = customOverheads.Values.Sum();
                } catch { /* ignore invalid JSON */ }
            }
            // Each missing saved cost counts as 0, so without a target the total equals the custom
            // sum, which is itself 0.
            var totalExpenses = (target?.ExpectedLabourCost ?? 0m) + (target?.ExpectedElectricityCost ?? 0m) + (target?.ExpectedOtherExpenses ?? 0m)
                                + (target?.ExpectedGroupExpenses ?? 0m) + customOverheadsSum;

            var totalSalesValue = itemDetails.Sum(i => i.ExpectedSalesValue);
            var totalGpAmount = itemDetails.Sum(i => i.ExpectedGpAmount);
            // Net profit is total GP minus all expenses; with GP 5000 and expenses 3200 it is
            // 1800, and it goes negative when expenses are larger.
            var netProfit = totalGpAmount - totalExpenses;

            string? elecLedgerName = null;
            if (target?.ElectricityLedgerId != null)
            {
                // Extra query only when a ledger id is saved; the name stays null when no ledger
                // has that id.
                var ledger = await _db.Ledgers.AsNoTracking().FirstOrDefaultAsync(l => l.Id == target.ElectricityLedgerId.Value, cancellationToken);
                elecLedgerName = ledger?.Name;
            }

            return new MonthlyTargetSetupDto(
                target?.Id,
                request.CompanyId,
                request.Year,
                request.Month,
                request.Granularity,
                target?.ExpectedLabourCost ?? 0m,
                target?.ExpectedElectricityCost ?? 0m,
                target?.ExpectedOtherExpenses ?? 0m,
                target?.ExpectedGroupExpenses ?? 0m,
                totalExpenses,
                totalSalesValue,
                totalGpAmount,
                netProfit,
                target?.ActualLabourCost,
                target?.ActualElectricityCost,
                target?.ActualOtherExpenses,
                target?.ActualGroupExpenses,
                itemDetails,
                target?.CustomOverheadsJson,
                customOverheads,
                target?.ElectricityLedgerId,
                elecLedgerName
            );
        }

        /// <summary>
        /// Receives the flattened voucher lines as dynamic, so member access and the decimal casts
        /// are resolved at run time. For each window it keeps lines for the given item ids: Sales
        /// and DeliveryNote lines count as billed whatever their direction, and only inward
        /// ReceiptNote or StockJournal lines count as received.
        /// </summary>
        private static HistoricalItemDataDto ComputeHistorical(
            string categoryName,
            Guid? stockItemId,
            Guid? stockItemGroupId,
            HashSet<Guid> itemIds,
            IEnumerable<dynamic> movements,
            DateOnly lyStart, DateOnly lyEnd,
            DateOnly lmStart, DateOnly lmEnd)
        {
            var lyBilled = movements.Where(m => itemIds.Contains(m.StockItemId) && m.VoucherDate >= lyStart && m.VoucherDate <= lyEnd && (m.Category == VoucherCategory.Sales || m.Category == VoucherCategory.DeliveryNote)).ToList();
            var lyReceived = movements.Where(m => itemIds.Contains(m.StockItemId) && m.VoucherDate >= lyStart && m.VoucherDate <= lyEnd && ((m.Category == VoucherCategory.ReceiptNote && m.IsInward) || (m.Category == VoucherCategory.StockJournal && m.IsInward))).ToList();
            var lmBilled = movements.Where(m => itemIds.Contains(m.StockItemId) && m.VoucherDate >= lmStart && m.VoucherDate <= lmEnd && (m.Category == VoucherCategory.Sales || m.Category == VoucherCategory.DeliveryNote)).ToList();
            var lmReceived = movements.Where(m => itemIds.Contains(m.StockItemId) && m.VoucherDate >= lmStart && m.VoucherDate <= lmEnd && ((m.Category == VoucherCategory.ReceiptNote && m.IsInward) || (m.Category == VoucherCategory.StockJournal && m.IsInward))).ToList();

            // Billed quantity and amount for last year's month; both are 0 when no lines match.
            var lyBilledQty = lyBilled.Sum(s => (decimal)s.Quantity);
            var lyBilledAmt = lyBilled.Sum(s => (decimal)s.Amount);
            // The fill rate is the average billed price, for example amount 1000 over quantity 40
            // gives 25.00, and it is 0 rather than a division error when no quantity was billed.
            var lyFillRate = lyBilledQty > 0 ? Math.Round(lyBilledAmt / lyBilledQty, 2, MidpointRounding.AwayFromZero) : 0;

            // The DRR rate is fixed at 25 percent, so billed amount 1000 gives an estimated amount
            // of 250.00.
            var lyEstDrr = 25m;
            var lyEstAmt = Math.Round(lyBilledAmt * (lyEstDrr / 100m), 2, MidpointRounding.AwayFromZero);
            var lyReceivedQty = lyReceived.Sum(p => (decimal)p.Quantity);

            // The previous month is worked out with the same formulas as last year's month.
            var lmBilledQty = lmBilled.Sum(s => (decimal)s.Quantity);
            var lmBilledAmt = lmBilled.Sum(s => (decimal)s.Amount);
            var lmFillRate = lmBilledQty > 0 ? Math.Round(lmBilledAmt / lmBilledQty, 2, MidpointRounding.AwayFromZero) : 0;

            var lmEstDrr = 25m;
            var lmEstAmt = Math.Round(lmBilledAmt * (lmEstDrr / 100m), 2, MidpointRounding.AwayFromZero);
            var lmReceivedQty = lmReceived.Sum(p => (decimal)p.Quantity);

            return new HistoricalItemDataDto(
                categoryName, stockItemId, stockItemGroupId,
                lyBilledQty, lyFillRate, lyBilledAmt,
                lyEstDrr, lyEstAmt,
                lmBilledQty, lmFillRate, lmBilledAmt,
                lmEstDrr, lmEstAmt,
                lyReceivedQty,
                lmReceivedQty);
        }

        /// <summary>Item category of a stock item, "General" when it has none.</summary>
        private static string GetFallbackGroup(Domain.Entities.Inventory.StockItem s) =>
            string.IsNullOrWhiteSpace(s.Category) ? "General" : s.Category.Trim();

        /// <summary>
        /// Tries sources in order and returns the first positive rate: the item with the given id,
        /// then an item with the same name, then group averages, then items sharing the first digit
        /// run in the name, then items sharing a word of four or more letters. Each step prefers
        /// purchase rate over opening stock rate, and 0 is returned when nothing matches.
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
                // An item found by id but with no positive rate falls through to the name match
                // instead of stopping here.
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
                // Averages only positive purchase rates; rates 10, 0 and 14 give 12, and
                // DefaultIfEmpty makes an empty group yield 0 instead of throwing.
                var avgPurchase = itemsInGroup.Where(s => s.PurchaseRate > decimal.Zero).Select(s => s.PurchaseRate).DefaultIfEmpty(Decimal.Zero).Average();
                if (avgPurchase > decimal.Zero) return avgPurchase;

                var avgOpening = itemsInGroup.Where(s => s.OpeningStockRate > decimal.Zero).Select(s => s.OpeningStockRate).DefaultIfEmpty(Decimal.Zero).Average();
                if (avgOpening > decimal.Zero) return avgOpening;
            }

            // 4. Match count (e.g., extract "20" or "24" from string)
            var match = Regex.Match(categoryOrItemName, @"\d+");
            // Only the first run of digits is used; for "Cotton 20s Yarn" it is "20", which also
            // matches names containing "200".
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

            // Words come from splitting on spaces, hyphens and underscores; for "Cotton 20s Yarn"
            // they are "Cotton" and "Yarn", and the first word whose matching items have a
            // positive purchase rate wins.
            foreach (var word in words)
            {
                var candidates = stockItems.Where(s => s.Name.Contains(word, StringComparison.OrdinalIgnoreCase)).ToList();
                var avgPurchase = candidates.Where(s => s.PurchaseRate > decimal.Zero).Select(s => s.PurchaseRate).DefaultIfEmpty(Decimal.Zero).Average();
                if (avgPurchase > decimal.Zero) return avgPurchase;
            }

            // This step checks only purchase rates, so items with only an opening stock rate end
            // here and give 0.
            return decimal.Zero;
        }
    }
}
