using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Loyalty.Common;

/// <summary>
/// Per-bucket breakdown of the points a voucher earns — one bucket per StockGroup.
/// Each bucket carries its own rate band so a tiered GP rules setup shows the actual
/// per-section earn rate that drove the points (e.g. Groceries 5% vs Liquor 1%) instead
/// of a single page-wide rate that hides the variation.
/// </summary>
public sealed record RewardPointsLineBreakdownBucket(
    string StockGroupName,
    decimal InvoiceValue,
    decimal? GpPercent,
    decimal? ProposedGpPercent,
    decimal? Rate,
    decimal PointsContribution,
    /// <summary>
    /// This bucket's share of the stock-cost basis. Null when the voucher uses the
    /// invoice-value or net-payable basis (no cost involved there), 0 or a real cost
    /// number when the voucher uses sales-cost basis.
    /// </summary>
    decimal? CostValue = null
);

/// <summary>
/// Basis tells whether the buckets' CostValue is filled in (sales-cost basis only).
/// </summary>
public sealed record RewardPointsLineBreakdown(
    PointCalculationBasis Basis,
    IReadOnlyList<RewardPointsLineBreakdownBucket> Buckets
);

/// <summary>
/// Maps a candidate redeem quantity onto the loaded slab list and returns the
/// RupeesPerPoint of the highest-MinPoints slab the manager has configured for that
/// quantity — or the supplied fallback when
/// no slab qualifies (e.g. earn-only setup, or slabs all carry bigger MinPoints).
/// </summary>
public static class RewardPointsRedemptionSlabHelper
{
    public static async Task<decimal> ResolveRateAsync(
        IApplicationDbContext db, Guid companyId, int pointsBeingRedeemed, decimal fallbackRate, CancellationToken ct)
    {
        // Zero or negative quantities never hit the slab query; the caller's fallback rate applies
        // unchanged.
        if (pointsBeingRedeemed <= 0) return fallbackRate;

        // Picks the slab with the largest MinPoints not above the quantity. With slabs at 0, 500
        // and 1000, redeeming 700 points uses the 500 slab's RupeesPerPoint.
        var rate = await db.RewardPointsRedemptionSlabs.AsNoTracking()
            .Where(s => s.CompanyId == companyId && s.MinPoints <= pointsBeingRedeemed)
            .OrderByDescending(s => s.MinPoints)
            .Select(s => (decimal?)s.RupeesPerPoint)
            .FirstOrDefaultAsync(ct);

        // The nullable projection lets "no slab qualifies" come back as null instead of a zero
        // rate, so the fallback is used.
        return rate ?? fallbackRate;
    }
}

/// <summary>
/// Lazy-creates the per-company RewardPointsSetting row on first read so every consumer
/// (accrual, balance, preview) can rely on a single source of truth without having to
/// special-case the "no settings row yet" defaults.
/// </summary>
public static class RewardPointsSettingsHelper
{
    public static async Task<Domain.Entities.Loyalty.RewardPointsSetting> GetOrCreateAsync(
        IApplicationDbContext db, Guid companyId, CancellationToken ct)
    {
        // Tracked read, so callers can edit the returned row and save it on the same context.
        var existing = await db.RewardPointsSettings.FirstOrDefaultAsync(s => s.CompanyId == companyId, ct);
        if (existing is not null) return existing;

        var created = new Domain.Entities.Loyalty.RewardPointsSetting(companyId);
        db.RewardPointsSettings.Add(created);
        // Saves immediately so the new row exists before the caller goes on; any other pending
        // changes on this context are saved with it.
        await db.SaveChangesAsync(ct);
        return created;
    }
}
