/*
 * Works out, for each selected posted voucher that moves a given item, the weighted-average unit
 * cost the item carried just before that voucher. It loads the company's posted item lines and
 * sorts them per item into replay order. It then replays each item's movements from its opening
 * stock through ApplyMovement, recording the running average before each movement is applied.
 */
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Reports.Common;

public static partial class StockValuationCalculator
{
    /// <summary>
    /// The running weighted-average cost of each given item at every listed voucher that moves it,
    /// keyed by (voucher, item). Without a voucher list, only the pickable stock categories are costed.
    /// </summary>
    public static async Task<Dictionary<(Guid VoucherId, Guid StockItemId), decimal>> ComputePerLineCostsAsync(
        IApplicationDbContext db,
        Guid companyId,
        IReadOnlyCollection<StockCostSeed> items,
        IReadOnlyCollection<Guid>? voucherIds,
        CancellationToken cancellationToken)
    {
        var result = new Dictionary<(Guid, Guid), decimal>();
        if (items.Count == 0) return result;
        var itemIds = items.Select(i => i.Id).ToHashSet();
        var voucherFilter = voucherIds?.ToHashSet();

        var movements = new List<CostMovement>();
        var voucherBase = db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == companyId && v.Status == VoucherStatus.Posted);
        // With more than 200 items, the item filter is not sent to the database. Every posted line
        // is loaded and narrowed in memory instead.
        if (itemIds.Count <= 200) // keep the parameter count far under SQL Server's 2100 cap
        {
            var idList = itemIds.ToList();
            movements = (await voucherBase
                .SelectMany(v => v.ItemLines
                    .Where(il => idList.Contains(il.StockItemId))
                    .Select(il => new
                    {
                        il.StockItemId, VoucherId = v.Id, v.VoucherDate, v.CreatedAtUtc,
                        v.VoucherNumber, Category = v.VoucherType.Category,
                        il.Quantity, il.Rate, il.Amount, il.IsInward,
                    }))
                .ToListAsync(cancellationToken))
                .Select(m => new CostMovement(m.StockItemId, m.VoucherId, m.VoucherDate, m.CreatedAtUtc,
                    m.VoucherNumber, m.Category, m.Quantity, m.Rate, m.Amount, m.IsInward))
                .ToList();
        }
        else
        {
            // Pathological selection sizes: fall back to the full harvest + in-memory narrow.
            var all = await voucherBase
                .SelectMany(v => v.ItemLines.Select(il => new CostMovement(
                    il.StockItemId, v.Id, v.VoucherDate, v.CreatedAtUtc,
                    v.VoucherNumber, v.VoucherType.Category,
                    il.Quantity, il.Rate, il.Amount, il.IsInward)))
                .ToListAsync(cancellationToken);
            movements = all.Where(m => itemIds.Contains(m.StockItemId))
                .ToList();
        }

        // Ties on voucher date are broken by creation time, then voucher number, so movements on
        // the same day replay in a fixed order.
        var movementsByItem = movements
            .GroupBy(m => m.StockItemId)
            .ToDictionary(
                g => g.Key,
                g => g.OrderBy(m => m.VoucherDate).ThenBy(m => m.CreatedAtUtc).ThenBy(m => m.VoucherNumber).ToList());

        foreach (var item in items)
        {
            // Items with no posted movements get no entries in the result.
            if (!movementsByItem.TryGetValue(item.Id, out var ms)) continue;
            // The opening rate falls back to the purchase rate, then to zero; for example, an
            // opening rate of 0 and a purchase rate of 12 gives 12.
            decimal openingRate = item.OpeningStockRate > 0m
                ? item.OpeningStockRate
                : item.PurchaseRate > 0m ? item.PurchaseRate : 0m;
            decimal runQty = item.OpeningStockQty;
            decimal runValue = item.OpeningStockQty * openingRate;
            decimal runRate = openingRate;
            // This is the earliest positive rate-setting rate in replay order, used only as the
            // last fallback.
            decimal lastKnownRate = ms
                .Where(m => m.Rate > 0m && IsRateSettingMovement(m.Category, m.IsInward))
                .Select(m => m.Rate)
                .FirstOrDefault();
            // A voucher with several lines for the same item is costed once, at its first line,
            // and later lines do not overwrite it.
            var recorded = new HashSet<Guid>();

            foreach (var m in ms)
            {
                // Without a voucher list, only stock journal and material-out vouchers are costed.
                var listed = voucherFilter == null
                    ? m.Category is VoucherCategory.StockJournal or VoucherCategory.MaterialOut
                    : voucherFilter.Contains(m.VoucherId);
                if (listed && recorded.Add(m.VoucherId))
                {
                    // The cost is read before this movement is applied; for example, 10 units
                    // valued at 100 give 10. When quantity or value is not positive, it falls back
                    // to the opening rate, then the latest rate-setting rate, then the earliest
                    // one.
                    decimal effective = runQty > 0m && runValue > 0m ? runValue / runQty : openingRate;
                    if (effective <= 0m) effective = openingRate;
                    if (effective <= 0m) effective = runRate;
                    if (effective <= 0m) effective = lastKnownRate;
                    // Rounds to four places with midpoints away from zero; for example, 10.33335
                    // becomes 10.3334.
                    result[(m.VoucherId, item.Id)] = Math.Round(effective, 4, MidpointRounding.AwayFromZero);
                }
                // The rate is updated after recording, so a voucher's own rate never sets its own
                // cost.
                if (m.Rate > 0m && IsRateSettingMovement(m.Category, m.IsInward))
                    runRate = m.Rate;

                ApplyMovement(ref runQty, ref runValue, m.Category, m.IsInward, m.Quantity, m.Amount, m.Rate, openingRate);
            }
        }
        return result;
    }
}
