using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Entities.Loyalty;
using BranoRel.Domain.Enums;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Features.PartyPortal.Common;

namespace BranoRel.Application.Features.Loyalty.Common;

/// <summary>
/// Computes the reward-point transaction produced by one voucher: how many points
/// the invoice earned for its party ledger (a debit line), or how many it reversed
/// when the voucher is a sales return (a credit line).
///
/// Only customer party ledgers earn or reverse. The point base depends on
/// <see cref="RewardPointsSetting.CalculationBasis"/>:
/// <list type="bullet">
///   <item><description><b>Sales</b> — the amount moved on the party lines, or on the
///   eligible item lines when an eligible stock group is configured.</description></item>
///   <item><description><b>GrossProfit</b> — per item line, the amount less
///   <c>cost rate * Quantity</c>, never below zero.</description></item>
///   <item><description><b>GpPercentTier</b> — per stock group with configured bands,
///   the group's margin picks the highest band whose <c>MinGpPercent</c> it clears,
///   earning that band's <c>PointsPerThousandRupees</c> per ₹1,000 of the group's
///   sales.</description></item>
///   <item><description><b>GpPercentTierWholeInvoice</b> — the same banding applied
///   once to the whole bill.</description></item>
/// </list>
/// Sales and GrossProfit bases are multiplied by the effective points-per-rupee rate
/// and floored to whole points.
/// </summary>
public static class RewardPointsCalculator
{
    /// <summary>
    /// Walks the account group up its parent chain to the root and reports whether
    /// the root group's nature is Revenue or Expense. The walk stops after 64 hops
    /// or at a group that cannot be found, reporting false.
    /// </summary>
    public static bool RollsUpToRevenueOrExpense(
        Guid accountGroupId,
        Dictionary<Guid, AccountGroup> groupById)
    {
        var currentId = accountGroupId;
        // The 64-hop cap stops a parent cycle from looping forever. A group missing from the map
        // ends the walk with false.
        for (var hops = 0; hops < 64 && groupById.TryGetValue(currentId, out var group); hops++)
        {
            // A parent of Guid.Empty is treated the same as no parent, so the group is taken as
            // the root.
            if (group.ParentGroupId is null || group.ParentGroupId == Guid.Empty)
                return group.Nature is GroupNature.Income or GroupNature.Expense;

            currentId = group.ParentGroupId.Value;
        }

        return false;
    }

    /// <summary>
    /// True when the ledger is a party ledger that earns or reverses a voucher's
    /// reward points at all: it must not roll up to Revenue/Expense (see
    /// <see cref="RollsUpToRevenueOrExpense"/>), and its party type must be
    /// <c>Customer</c>.
    /// </summary>
    public static bool IsEligiblePartyLedger(
        Guid ledgerAccountGroupId,
        List<AccountGroup> allGroups,
        Dictionary<Guid, AccountGroup> groupById) =>
        !RollsUpToRevenueOrExpense(ledgerAccountGroupId, groupById) &&
        PartyTypeResolver.Resolve(ledgerAccountGroupId, allGroups) == "Customer";

    /// <summary>
    /// SignedPoints is positive for Earn and negative for Reversal.
    /// </summary>
    public sealed record RewardPointsTarget(
        Guid LedgerId,
        string VoucherNumber,
        int SignedPoints,
        RewardPointTransactionType TransactionType);

    /// <summary>
    /// Returns the earn or reverse target for the supplied voucher — the resolved
    /// ledger the signed point count lands against, and the voucher number to stamp
    /// on the transaction. Returns <c>null</c> when the voucher must not produce a
    /// row at all: loyalty disabled, the voucher is not posted, no eligible party
    /// line, the calculated magnitude is zero, or
    /// <see cref="RewardPointsSetting.EligibleStockGroupId"/> names a group none of
    /// the voucher's lines use.
    /// </summary>
    public static async Task<RewardPointsTarget?> ComputeAsync(
        IApplicationDbContext db,
        Guid companyId,
        Guid voucherId,
        CancellationToken cancellationToken)
    {
        var settings = await RewardPointsSettingsHelper.GetOrCreateAsync(db, companyId, cancellationToken);
        if (!settings.IsEnabled) return null;

        var voucher = await db.Vouchers
            .AsNoTracking()
            .Include(v => v.VoucherType)
            .FirstOrDefaultAsync(v => v.Id == voucherId && v.CompanyId == companyId, cancellationToken);
        // Only posted vouchers produce points. A missing voucher or one in any other status
        // yields no row.
        if (voucher is null || voucher.Status != VoucherStatus.Posted) return null;

        // A voucher whose type failed to load is treated as a sale rather than a return.
        var isSalesReturn = voucher.VoucherType is
        {
            Category: VoucherCategory.CreditNote
        };

        var transactionType = isSalesReturn
            ? RewardPointTransactionType.CreditNoteReversal
            : RewardPointTransactionType.Accrual;

        var voucherLines = await db.VoucherLines
            .AsNoTracking()
            .Include(l => l.Ledger)
            .Where(l => l.VoucherId == voucherId)
            .ToListAsync(cancellationToken);
        if (voucherLines.Count == 0) return null;

        var allGroups = await db.AccountGroups
            .AsNoTracking()
            .Where(g => g.CompanyId == companyId)
            .ToListAsync(cancellationToken);
        // ToDictionary throws on a duplicate Id, so group Ids must be unique within the company.
        var groupById = allGroups.ToDictionary(g => g.Id);

        // Null when the tenant hasn't configured an eligible root: no group filter,
        // the revenue/expense rule in IsEligiblePartyLedger is the eligibility gate.
        var eligibleAccountGroupIds = settings.EligibleAccountGroupId is { } eligibleAccountRootId
            ? GroupHierarchyHelper.AccountGroupAndDescendants(allGroups, eligibleAccountRootId)
            : null;

        // A sale debits the customer and a return credits the customer, so the party line is
        // looked for on the matching side.
        var partySide = isSalesReturn ? BalanceType.Credit : BalanceType.Debit;
        var eligiblePartyLines = voucherLines
            .Where(l => l.Side == partySide &&
                        l.Ledger is not null &&
                        IsEligiblePartyLedger(l.Ledger.AccountGroupId, allGroups, groupById) &&
                        (eligibleAccountGroupIds is null ||
                         eligibleAccountGroupIds.Contains(l.Ledger.AccountGroupId)))
            .ToList();

        if (eligiblePartyLines.Count == 0) return null;

        // When several lines qualify, the first one's ledger receives all the points. On the Sales
        // basis with no stock-group filter, the base is still the sum over every eligible line.
        var ledgerId = eligiblePartyLines[0].LedgerId;

        int points;
        if (settings.CalculationBasis == PointCalculationBasis.GpPercentTierByItemGroup)
        {
            points = await ComputeGpPercentTierPointsAsync(
                db, companyId, voucherId, cancellationToken);
            if (points <= 0) return null;
        }
        else if (settings.CalculationBasis == PointCalculationBasis.GpPercentTierWholeInvoice)
        {
            points = await ComputeGpPercentTierWholeInvoicePointsAsync(
                db, companyId, voucherId, cancellationToken);
            if (points <= 0) return null;
        }
        else
        {
            var effectivePointsPerRupee = await ResolveEffectiveRatePerRupeeAsync(
                db, companyId, ledgerId, voucher.VoucherDate, settings, cancellationToken);

            if (effectivePointsPerRupee <= 0) return null;

            decimal pointBase;

            // Item lines are needed only when items must be filtered by stock group or costed for
            // gross profit. Otherwise the Sales basis works from the party lines alone.
            if (settings.EligibleStockGroupId is not null ||
                settings.CalculationBasis == PointCalculationBasis.GrossProfit)
            {
                var voucherItemLines = await db.VoucherItemLines
                    .AsNoTracking()
                    .Include(il => il.StockItem)
                    .Where(il => il.VoucherId == voucherId)
                    .ToListAsync(cancellationToken);

                if (settings.EligibleStockGroupId is { } eligibleGroupId)
                {
                    var stockItemGroups = await db.StockItemGroups
                        .AsNoTracking()
                        .Where(g => g.CompanyId == companyId)
                        .ToListAsync(cancellationToken);

                    var eligibleGroupIds = GroupHierarchyHelper.StockGroupAndDescendants(
                        stockItemGroups,
                        eligibleGroupId);

                    voucherItemLines = voucherItemLines
                        .Where(il => il.StockItem?.ItemGroupId is { } itemGroupId &&
                                     eligibleGroupIds.Contains(itemGroupId))
                        .ToList();
                }

                // If the stock-group filter leaves no lines, the voucher earns nothing. A
                // configured group that matches no items never falls back to the party-line total.
                if (voucherItemLines.Count == 0) return null;

                if (settings.CalculationBasis == PointCalculationBasis.GrossProfit)
                {
                    var stockItems = voucherItemLines
                        .Where(il => il.StockItem is not null)
                        .Select(il => il.StockItem!)
                        .DistinctBy(s => s.Id)
                        .ToList();

                    var costRatesByItemId = await GetCostRatesAtVoucherAsync(
                        db, companyId, voucherId, stockItems, cancellationToken);

                    var grossProfit = 0m;
                    foreach (var itemLine in voucherItemLines)
                    {
                        // An item with no cost rate is costed at zero, so its whole amount counts
                        // as profit.
                        var itemCost = (costRatesByItemId.TryGetValue(itemLine.StockItemId, out var rate) ? rate : decimal.Zero)
                                       * itemLine.Quantity;
                        grossProfit += Math.Max(decimal.Zero, itemLine.Amount - itemCost);
                    }

                    pointBase = grossProfit;
                }
                else
                {
                    pointBase = voucherItemLines.Sum(il => il.Amount);
                }
            }
            else
            {
                pointBase = eligiblePartyLines.Sum(l => l.Amount);
            }

            // The cast truncates, and because the product is already floored it never rounds up.
            // Example: a base of 1,999 at 0.01 points per rupee gives floor(19.99) = 19.
            points = (int)Math.Floor(pointBase * effectivePointsPerRupee);
            if (points <= 0) return null;
        }

        // A sales return keeps the same positive magnitude and only flips its sign here, so the
        // ledger is credited with exactly what an earn of the same size would have given.
        var signedPoints = isSalesReturn ? -points : points;
        return new RewardPointsTarget(ledgerId, voucher.VoucherNumber, signedPoints, transactionType);
    }

    private static async Task<Dictionary<Guid, decimal>> GetCostRatesAtVoucherAsync(
        IApplicationDbContext db,
        Guid companyId,
        Guid voucherId,
        IReadOnlyCollection<StockItem> items,
        CancellationToken cancellationToken)
    {
        var ratesByVoucherAndItem = await StockValuationCalculator.GetCostRatesAtVouchersAsync(
            db, companyId, items, new[] { voucherId }, cancellationToken);

        // Only one voucher is asked for, so the item Id alone is enough to key the rates.
        return ratesByVoucherAndItem.ToDictionary(kv => kv.Key.Item2, kv => kv.Value);
    }

    /// <summary>
    /// Effective points_per_rupee for a voucher's ledger:
    ///   1. The latest active <c>CustomerPriceListAssignment</c> effective on the
    ///      voucher date — if its price list has a rate row, use that row's
    ///      <see cref="RewardPointsPriceListRate.PointsPerRupee"/>.
    ///   2. Otherwise, the configured rate: <c>PointsPerRupeeOfGrossProfit</c> for the
    ///      GrossProfit basis, else <see cref="RewardPointsSetting.PointsPerRupee"/>.
    /// </summary>
    private static async Task<decimal> ResolveEffectiveRatePerRupeeAsync(
        IApplicationDbContext db,
        Guid companyId,
        Guid ledgerId,
        DateOnly voucherDate,
        RewardPointsSetting settings,
        CancellationToken cancellationToken)
    {
        var basisRate = settings.CalculationBasis == PointCalculationBasis.GrossProfit
            ? settings.PointsPerRupeeOfGrossProfit
            : settings.PointsPerRupee;
        var effectiveRate = basisRate;

        // Both ends of the assignment window are compared by date only and are inclusive, so an
        // assignment that starts or ends on the voucher date still applies.
        var targetDate = voucherDate.ToDateTime(TimeOnly.MinValue).Date;
        var assignment = await db.CustomerPriceListAssignments
            .AsNoTracking()
            .Where(a => a.CompanyId == companyId &&
                        a.LedgerId == ledgerId &&
                        a.IsActive &&
                        a.PriceListId != null &&
                        (a.StartDate == null || a.StartDate.Value.Date <= targetDate) &&
                        (a.EndDate == null || a.EndDate.Value.Date >= targetDate))
            .OrderByDescending(a => a.CreatedAtUtc)
            .FirstOrDefaultAsync(cancellationToken);

        if (assignment?.PriceListId is { } priceListId)
        {
            var priceListRate = await db.RewardPointsPriceListRates
                .AsNoTracking()
                .FirstOrDefaultAsync(r => r.CompanyId == companyId && r.PriceListId == priceListId, cancellationToken);

            // A price-list rate row replaces the basis rate as a whole, even for the GrossProfit
            // basis. A rate row of zero therefore switches off points for that customer.
            if (priceListRate is not null) effectiveRate = priceListRate.PointsPerRupee;
        }

        return effectiveRate;
    }

    private static async Task<int> ComputeGpPercentTierPointsAsync(
        IApplicationDbContext db,
        Guid companyId,
        Guid voucherId,
        CancellationToken cancellationToken)
    {
        var point = await ComputeGpPercentTierPointsWithBreakdownAsync(db, companyId, voucherId, cancellationToken);
        return point.Points;
    }

    private static async Task<(int Points, List<RewardPointsLineBreakdownBucket> LineDetailBuckets)> ComputeGpPercentTierPointsWithBreakdownAsync(
        IApplicationDbContext db,
        Guid companyId,
        Guid voucherId,
        CancellationToken cancellationToken)
    {
        var lineDetailBuckets = new List<RewardPointsLineBreakdownBucket>();
        var tiers = await db.RewardPointsGpTierBands
            .AsNoTracking()
            .Where(b => b.CompanyId == companyId)
            .ToListAsync(cancellationToken);
        // Without any bands the GP% tier basis earns nothing, and ComputeAsync then returns null.
        if (tiers.Count == 0) return (0, lineDetailBuckets);

        // Bands are configured per stock group; each group's margin is banded on
        // its own, highest floor first.
        var tierBandsByGroup = tiers
            .GroupBy(b => b.StockItemGroupId)
            .ToDictionary(
                g => g.Key,
                g => g.OrderByDescending(b => b.MinGpPercent).ToList());

        var itemLines = await db.VoucherItemLines
            .AsNoTracking()
            .Include(il => il.StockItem)
            .Where(il => il.VoucherId == voucherId)
            .ToListAsync(cancellationToken);
        if (itemLines.Count == 0) return (0, lineDetailBuckets);

        var allStockItemGroups = await db.StockItemGroups
            .AsNoTracking()
            .Where(g => g.CompanyId == companyId)
            .ToListAsync(cancellationToken);
        var groupsById = allStockItemGroups.ToDictionary(g => g.Id);

        var bucketLinesByGroup = new Dictionary<Guid, List<VoucherItemLine>>();
        foreach (var il in itemLines)
        {
            // Lines with no stock item or no item group cannot be banded and earn nothing.
            if (il.StockItem?.ItemGroupId is not { } startGroupId) continue;

            // Bind at the nearest ancestor (or the group itself) that has bands;
            // lines with none are ignored.
            var resolvedGroupId = ResolveNearestConfiguredGroup(
                startGroupId, groupsById, tierBandsByGroup);
            // A line whose group chain never reaches a group with bands is left out of both the
            // sales total and the cost total.
            if (resolvedGroupId is null) continue;

            if (!bucketLinesByGroup.TryGetValue(resolvedGroupId.Value, out var bucket))
            {
                bucket = [];
                bucketLinesByGroup[resolvedGroupId.Value] = bucket;
            }
            bucket.Add(il);
        }

        if (bucketLinesByGroup.Count == 0) return (0, lineDetailBuckets);

        var stockItems = bucketLinesByGroup.Values
            .SelectMany(b => b)
            .Where(il => il.StockItem is not null)
            .Select(il => il.StockItem!)
            .DistinctBy(s => s.Id)
            .ToList();

        var costRatesByItemId = await GetCostRatesAtVoucherAsync(
            db, companyId, voucherId, stockItems, cancellationToken);

        var point = 0m;
        foreach (var (groupId, bucketLines) in bucketLinesByGroup)
        {
            var salesAmount = bucketLines.Sum(il => il.Amount);
            // This guard stops a division by zero in the margin. A bucket whose net amount is zero
            // or negative is left out of the breakdown.
            if (salesAmount <= 0) continue;

            var costAmount = 0m;
            foreach (var il in bucketLines)
            {
                var rate = costRatesByItemId.TryGetValue(il.StockItemId, out var itemRate) ? itemRate : decimal.Zero;
                costAmount += rate * il.Quantity;
            }

            // The margin is measured on the whole bucket, not line by line, and a loss counts as
            // 0%. Example: sales 10,000 and cost 7,500 give 25%, and a 20% band at 5 points per
            // thousand then earns 10,000 / 1000 * 5 = 50.
            var gpPercent = Math.Max(decimal.Zero, salesAmount - costAmount) / salesAmount * 100m;

            // The bands are sorted with the highest MinGpPercent first, so the first band this
            // margin clears is the richest one it qualifies for. When no band is cleared the
            // bucket earns nothing but is still kept in the breakdown.
            var band = tierBandsByGroup[groupId]
                .FirstOrDefault(b => gpPercent >= b.MinGpPercent);

            var bandValue = band is null ? 0m : salesAmount / 1000m * band.PointsPerThousandRupees;
            point += bandValue;
            lineDetailBuckets.Add(new RewardPointsLineBreakdownBucket(
                groupsById.TryGetValue(groupId, out var bucketGroup) ? bucketGroup.Name : "(unknown group)",
                salesAmount, gpPercent, band?.MinGpPercent, band?.PointsPerThousandRupees, bandValue, costAmount));
        }

        // Fractional band values from all groups are added up first and floored only once, so 12.6
        // + 7.6 gives 20 points rather than 19.
        return ((int)Math.Floor(point), lineDetailBuckets);
    }

    private static async Task<int> ComputeGpPercentTierWholeInvoicePointsAsync(
        IApplicationDbContext db,
        Guid companyId,
        Guid voucherId,
        CancellationToken cancellationToken)
    {
        var point = await ComputeGpPercentTierWholeInvoicePointsWithBreakdownAsync(db, companyId, voucherId, cancellationToken);
        return point.Points;
    }

    /// <summary>
    /// Whole-invoice GP% tier points for one voucher, plus the breakdown row.
    /// Shared by <see cref="ComputeAsync"/> and <see cref="ExplainAsync"/>.
    /// </summary>
    private static async Task<(int Points, List<RewardPointsLineBreakdownBucket> LineDetailBuckets)> ComputeGpPercentTierWholeInvoicePointsWithBreakdownAsync(
        IApplicationDbContext db,
        Guid companyId,
        Guid voucherId,
        CancellationToken cancellationToken)
    {
        var lineDetailBuckets = new List<RewardPointsLineBreakdownBucket>();
        var bands = await db.RewardPointsInvoiceGpTierBands
            .AsNoTracking()
            .Where(b => b.CompanyId == companyId)
            .OrderByDescending(b => b.MinGpPercent)
            .ToListAsync(cancellationToken);
        if (bands.Count == 0) return (0, lineDetailBuckets);

        var itemLines = await db.VoucherItemLines
            .AsNoTracking()
            .Include(il => il.StockItem)
            .Where(il => il.VoucherId == voucherId)
            .ToListAsync(cancellationToken);
        if (itemLines.Count == 0) return (0, lineDetailBuckets);

        var salesAmount = itemLines.Sum(il => il.Amount);
        // A net-zero or negative bill has no margin to band. This check also guards the division
        // below.
        if (salesAmount <= 0) return (0, lineDetailBuckets);

        var stockItems = itemLines
            .Where(il => il.StockItem is not null)
            .Select(il => il.StockItem!)
            .DistinctBy(s => s.Id)
            .ToList();

        var costRatesByItemId = await GetCostRatesAtVoucherAsync(
            db, companyId, voucherId, stockItems, cancellationToken);

        var costAmount = 0m;
        foreach (var il in itemLines)
        {
            var rate = costRatesByItemId.TryGetValue(il.StockItemId, out var itemRate) ? itemRate : decimal.Zero;
            costAmount += rate * il.Quantity;
        }

        var gpPercent = Math.Max(decimal.Zero, salesAmount - costAmount) / salesAmount * 100m;

        var band = bands.FirstOrDefault(b => gpPercent >= b.MinGpPercent);

        var point = band is null ? 0m : salesAmount / 1000m * band.PointsPerThousandRupees;
        lineDetailBuckets.Add(new RewardPointsLineBreakdownBucket(
            null, salesAmount, gpPercent, band?.MinGpPercent, band?.PointsPerThousandRupees, point, costAmount));

        return ((int)Math.Floor(point), lineDetailBuckets);
    }

    /// <summary>
    /// Walks from the stock group up its parents and returns the first group that
    /// has GP tier bands configured, or null when none does. A parent cycle ends
    /// the walk.
    /// </summary>
    private static Guid? ResolveNearestConfiguredGroup(
        Guid startGroupId,
        Dictionary<Guid, StockItemGroup> groupsById,
        Dictionary<Guid, List<RewardPointsGpTierBand>> tierBandsByGroup)
    {
        var currentId = startGroupId;
        var visited = new HashSet<Guid>();
        // Add returns false for an Id already seen, so a parent cycle ends the loop and the method
        // returns null.
        while (visited.Add(currentId))
        {
            if (tierBandsByGroup.ContainsKey(currentId)) return currentId;

            // A parent Id missing from the map is still visited once and then ends the walk with
            // null.
            if (groupsById.TryGetValue(currentId, out var group) && group.ParentGroupId is { } parentId)
            {
                currentId = parentId;
                continue;
            }

            return null;
        }

        return null;
    }

    /// <summary>
    /// Breakdown of how the voucher's points are sized for the given ledger: the
    /// banded rows for the GP% tier bases, otherwise one row holding the point base,
    /// the effective rate and the resulting points. Returns <c>null</c> when there is
    /// nothing to explain.
    /// </summary>
    public static async Task<RewardPointsLineBreakdown?> ExplainAsync(
        IApplicationDbContext db,
        Guid companyId,
        Guid voucherId,
        Guid ledgerId,
        RewardPointsSetting settings,
        CancellationToken cancellationToken)
    {
        // For the GP% tier bases the breakdown does not depend on the ledger, and voucher status
        // is not checked here.
        if (settings.CalculationBasis == PointCalculationBasis.GpPercentTierByItemGroup)
        {
            var (_, tierBuckets) = await ComputeGpPercentTierPointsWithBreakdownAsync(
                db, companyId, voucherId, cancellationToken);
            return tierBuckets.Count == 0 ? null : new RewardPointsLineBreakdown(settings.CalculationBasis, tierBuckets);
        }

        if (settings.CalculationBasis == PointCalculationBasis.GpPercentTierWholeInvoice)
        {
            var (_, invoiceBuckets) = await ComputeGpPercentTierWholeInvoicePointsWithBreakdownAsync(
                db, companyId, voucherId, cancellationToken);
            return invoiceBuckets.Count == 0 ? null : new RewardPointsLineBreakdown(settings.CalculationBasis, invoiceBuckets);
        }

        var voucher = await db.Vouchers
            .AsNoTracking()
            .Include(v => v.VoucherType)
            .FirstOrDefaultAsync(v => v.Id == voucherId && v.CompanyId == companyId, cancellationToken);
        if (voucher is null) return null;

        var partySide = voucher.VoucherType is { Category: VoucherCategory.CreditNote }
            ? BalanceType.Credit
            : BalanceType.Debit;

        var effectivePointsPerRupee = await ResolveEffectiveRatePerRupeeAsync(
            db, companyId, ledgerId, voucher.VoucherDate, settings, cancellationToken);
        if (effectivePointsPerRupee <= 0) return null;

        decimal? gpPercent = null;
        decimal? costAmount = null;
        string? eligibleGroupName = null;
        decimal pointBase;

        if (settings.EligibleStockGroupId is not null ||
            settings.CalculationBasis == PointCalculationBasis.GrossProfit)
        {
            var voucherItemLines = await db.VoucherItemLines
                .AsNoTracking()
                .Include(il => il.StockItem)
                .Where(il => il.VoucherId == voucherId)
                .ToListAsync(cancellationToken);

            if (settings.EligibleStockGroupId is { } eligibleGroupId)
            {
                var stockItemGroups = await db.StockItemGroups
                    .AsNoTracking()
                    .Where(g => g.CompanyId == companyId)
                    .ToListAsync(cancellationToken);

                var eligibleGroupIds = GroupHierarchyHelper.StockGroupAndDescendants(
                    stockItemGroups,
                    eligibleGroupId);

                voucherItemLines = voucherItemLines
                    .Where(il => il.StockItem?.ItemGroupId is { } itemGroupId &&
                                 eligibleGroupIds.Contains(itemGroupId))
                    .ToList();

                eligibleGroupName = stockItemGroups.FirstOrDefault(g => g.Id == eligibleGroupId)?.Name;
            }

            if (voucherItemLines.Count == 0) return null;

            if (settings.CalculationBasis == PointCalculationBasis.GrossProfit)
            {
                var stockItems = voucherItemLines
                    .Where(il => il.StockItem is not null)
                    .Select(il => il.StockItem!)
                    .DistinctBy(s => s.Id)
                    .ToList();

                var costRatesByItemId = await GetCostRatesAtVoucherAsync(
                    db, companyId, voucherId, stockItems, cancellationToken);

                var salesAmount = voucherItemLines.Sum(il => il.Amount);
                var totalCost = 0m;
                foreach (var il in voucherItemLines)
                {
                    var rate = costRatesByItemId.TryGetValue(il.StockItemId, out var itemRate) ? itemRate : decimal.Zero;
                    totalCost += rate * il.Quantity;
                }

                var grossProfit = Math.Max(decimal.Zero, salesAmount - totalCost);
                pointBase = grossProfit;
                costAmount = totalCost;
                // This is the margin of the whole filtered set. Unlike ComputeAsync, which floors
                // profit line by line, losses here offset gains, so the explained base can be
                // lower than the base used to award points.
                gpPercent = salesAmount > 0 ? grossProfit / salesAmount * 100m : 0m;
            }
            else
            {
                pointBase = voucherItemLines.Sum(il => il.Amount);
            }
        }
        else
        {
            // Only this ledger's lines on the party side are summed, whereas ComputeAsync sums
            // every eligible party line.
            pointBase = await db.VoucherLines
                .AsNoTracking()
                .Where(l => l.VoucherId == voucherId && l.LedgerId == ledgerId && l.Side == partySide)
                .SumAsync(l => l.Amount, cancellationToken);
        }

        var bucket = new RewardPointsLineBreakdownBucket(
            eligibleGroupName,
            pointBase,
            gpPercent,
            null,
            effectivePointsPerRupee,
            pointBase * effectivePointsPerRupee,
            costAmount);

        return new RewardPointsLineBreakdown(settings.CalculationBasis, new List<RewardPointsLineBreakdownBucket> { bucket });
    }
}
