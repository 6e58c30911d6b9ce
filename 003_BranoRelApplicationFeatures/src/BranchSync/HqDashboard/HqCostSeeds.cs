using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.HqDashboard;

/// <summary>
/// Cost seeds and voucher-time cost rates for the HQ decision views, read through
/// <see cref="StockValuationCalculator"/>.
/// </summary>
internal static class HqCostSeeds
{
    /// <summary>The company's stock items as cost seeds; only active ones when activeOnly.</summary>
    public static Task<List<StockValuationCalculator.StockCostSeed>> LoadAsync(
        IApplicationDbContext db, Guid companyId, bool activeOnly, CancellationToken ct) =>
        db.StockItems.AsNoTracking()
            .Where(s => s.CompanyId == companyId && (!activeOnly || s.IsActive))
            .Select(s => new StockValuationCalculator.StockCostSeed(
                s.Id, s.OpeningStockQty, s.OpeningStockRate, s.PurchaseRate))
            .ToListAsync(ct);

    /// <summary>Average cost per unit at each voucher, keyed (voucher, item).</summary>
    public static async Task<Dictionary<(Guid VoucherId, Guid StockItemId), decimal>> CostAtAsync(
        IApplicationDbContext db, Guid companyId, IReadOnlyCollection<StockValuationCalculator.StockCostSeed> seeds,
        IReadOnlyCollection<Guid> voucherIds, CancellationToken ct)
    {
        var rates = await StockValuationCalculator.GetCostRatesAtVouchersAsync(db, companyId, seeds, voucherIds, ct);
        return rates.ToDictionary(kv => (kv.Key.VoucherId, kv.Key.StockItemId), kv => kv.Value);
    }
}
