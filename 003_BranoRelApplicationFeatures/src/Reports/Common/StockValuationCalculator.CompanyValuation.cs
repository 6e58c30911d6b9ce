using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Common;

/// <summary>
/// The single calculation of a company's stock valuation. Every method computes from the
/// same movement data with the same three-tier resolution (opening date override, then closing
/// date override, else the costing method) and the same per-item zero-stock rule, so the Closing
/// Stock report, the Stock Book balance, the Balance Sheet and the header opening all report one
/// number. A closing-date override applies only where it reconciles to the item's Tally sync
/// stock; every other item keeps its movement-computed valuation.
/// </summary>
public static partial class StockValuationCalculator
{
    /// <summary>
    /// Valuation of the company's items as at <paramref name="toDate"/>, with the valuation as at
    /// the day before <paramref name="fromDate"/> alongside. The group list is ordered by group
    /// and each group's value is rounded independently; the two totals are rounded from the
    /// unrounded per-item figures. The Balance Sheet reuses the two totals while the report keeps
    /// the breakdown. An empty group list with non-zero totals is a company without stock items
    /// whose totals come from the stock ledgers' overrides.
    /// </summary>
    public static async Task<(
        decimal OpeningValue,
        decimal ClosingValue,
        List<StockGroupValuationDto> Groups)> CalculateAsync(
        IApplicationDbContext db,
        Guid companyId,
        DateOnly fromDate,
        DateOnly toDate,
        CancellationToken cancellationToken)
    {
        var stockItems = await db.StockItems
            .AsNoTracking()
            .Include(s => s.ItemGroup)
            .Where(s => s.CompanyId == companyId)
            .ToListAsync(cancellationToken);

        if (stockItems.Count == 0)
        {
            var ledgerIds = await StockBasisResolver.GetStockLedgerIdsAsync(db, companyId, cancellationToken);
            if (ledgerIds.Count > 0)
            {
                var period = await StockValueOverrideResolver.TryResolveOpeningAsync(
                    db, ledgerIds, fromDate, cancellationToken);
                var closing = await StockValueOverrideResolver.TryResolveClosingAsync(
                    db, ledgerIds, fromDate, toDate, cancellationToken);
                // A ledger-only company reports its overrides only when at least one resolves. The
                // side that did not resolve is reported as zero rather than computed.
                if (period.HasValue || closing.HasValue)
                    return (period ?? 0m, closing ?? 0m, new List<StockGroupValuationDto>());
            }
            // With no items and no resolving override, there is nothing to value, so both totals
            // are zero.
            return (0m, 0m, new List<StockGroupValuationDto>());
        }

        var groupById = (await db.StockItemGroups.AsNoTracking()
            .Where(g => g.CompanyId == companyId)
            .ToListAsync(cancellationToken)).ToDictionary(g => g.Id);

        string GroupKey(Guid? groupId) =>
            groupId is { } id && groupById.TryGetValue(id, out var g) ? g.Name : "(Ungrouped)";
        Guid GroupIdOrEmpty(Guid? groupId) =>
            groupId is { } id && groupById.ContainsKey(id) ? id : Guid.Empty;

        var (defaultMethod, defaultDecimals) = await LoadCostingSettingsAsync(db, companyId, cancellationToken);
        // Movements up to the closing date cover both cut-offs, since the opening is read at the
        // day before the start date, which is earlier.
        var movementsById = await LoadMovementsAsync(db, companyId, toDate, cancellationToken);
        var dayBefore = StockCostingEngine.DayBefore(fromDate);
        var totalOpening = 0m;
        var total = 0m;
        // Group keys compare case-insensitively, so names differing only in case merge into one
        // row. That row keeps the group id of the first item seen.
        var byGroup = new Dictionary<string, (Guid GroupId, decimal Opening, decimal Value)>(StringComparer.OrdinalIgnoreCase);

        foreach (var stockItem in stockItems)
        {
            var method = StockCostingEngine.Resolve(stockItem.CostingMethod, defaultMethod);
            var input = ToCostInput(
                stockItem.OpeningStockQty, stockItem.OpeningStockRate, stockItem.PurchaseRate, stockItem.StandardCostsJson);
            // An item without movements is still valued from its opening quantity and rates.
            var events = movementsById.GetValueOrDefault(stockItem.Id) ?? new List<StockMovementEvent>();

            // The opening is valued at the end of the day before the start date, so the start
            // date's own movements fall into the closing.
            var openingValue = StockCostingEngine.Compute(method, input, events, dayBefore, defaultDecimals).Value;
            var closingValue = StockCostingEngine.Compute(method, input, events, toDate, defaultDecimals).Value;
            totalOpening += openingValue;
            total += closingValue;

            var groupName = GroupKey(stockItem.ItemGroupId);
            var groupId = GroupIdOrEmpty(stockItem.ItemGroupId);
            if (!byGroup.TryGetValue(groupName, out var accumulated))
                byGroup[groupName] = (groupId, openingValue, closingValue);
            else
                byGroup[groupName] = (accumulated.GroupId, accumulated.Opening + openingValue, accumulated.Value + closingValue);
        }

        var groups = byGroup
            .Select(kv => new StockGroupValuationDto(
                kv.Value.GroupId,
                kv.Key,
                Math.Round(kv.Value.Opening, 2, MidpointRounding.AwayFromZero),
                Math.Round(kv.Value.Value, 2, MidpointRounding.AwayFromZero)))
            .OrderBy(g => g.GroupName)
            .ToList();
        var openingValueTotal = Math.Round(totalOpening, 2, MidpointRounding.AwayFromZero);
        var closingTotal = Math.Round(total, 2, MidpointRounding.AwayFromZero);

        // Close the gap against a closing-date override that reconciles to the
        // items' Tally sync stock; the bridge keeps the stated total equal to the ledger's own
        // closing balance.
        var ledgerIdsForOverride = await StockBasisResolver.GetStockLedgerIdsAsync(
            db, companyId, cancellationToken);
        var closingOverride = await StockValueOverrideResolver.TryResolveTallySyncClosingAsync(
            db, ledgerIdsForOverride, fromDate, toDate, cancellationToken);
        if (closingOverride.HasValue)
        {
            // The bridge is the synced figure minus the already rounded computed total, so the
            // breakdown plus the bridge row adds up to the stated closing. For example, a computed
            // 1000.004 rounds to 1000.00, and a synced 1050.50 then gives a bridge of 50.50. The
            // group rows are rounded on their own, so they can still differ from the total by
            // pennies.
            var bridge = Math.Round(closingOverride.Value - closingTotal, 2, MidpointRounding.AwayFromZero);
            // A bridge of exactly zero adds no row. The bridge row carries an empty group id and
            // zero opening, and it is appended after sorting, so it always comes last.
            if (bridge != 0m)
                groups.Add(new StockGroupValuationDto(Guid.Empty, "(Valuation as per Tally)", 0m, bridge));
            // Only the closing total is replaced. The opening total stays as computed from the
            // movements.
            closingTotal = Math.Round(closingOverride.Value, 2, MidpointRounding.AwayFromZero);
        }

        return (openingValueTotal, closingTotal, groups);
    }

    /// <summary>
    /// Opening (day before <paramref name="fromDate"/>) and closing (<paramref name="toDate"/>)
    /// stock of a period with the per-group breakdown, as <see cref="CalculateAsync"/> values it.
    /// </summary>
    public static async Task<(decimal Opening, decimal Closing, List<StockGroupValuationDto> ByGroup)> GetPeriodStockValuationAsync(
        IApplicationDbContext db, Guid companyId, DateOnly fromDate, DateOnly toDate, CancellationToken cancellationToken)
    {
        var (opening, closing, groups) = await CalculateAsync(db, companyId, fromDate, toDate, cancellationToken);
        return (opening, closing, groups);
    }

    /// <summary>
    /// The company's stock valuation as at each of a run of dates, in ONE pass. A
    /// monthly valuation trend (the Graph Report) reads the valuation at every cut-off; computing
    /// <see cref="CalculateAsync"/> per period would re-read every stock item and re-walk every
    /// movement once per month. Here the movements are loaded once and each item's closing is
    /// computed at each cut in a single forward walk over its events, re-costing only where the
    /// period moves. Each cut applies the same three-tier resolution (a closing-date override
    /// applies only where it reconciles to the item's Tally sync stock) as at date as the rest
    /// of the system, so the trend agrees with the Closing Stock report, the Stock Book balance,
    /// the Balance Sheet and the item valuation report.
    /// </summary>
    public static async Task<Dictionary<DateOnly, decimal>> CalculateClosingAtCutsAsync(
        IApplicationDbContext db,
        Guid companyId,
        IReadOnlyCollection<DateOnly> cutDates,
        CancellationToken cancellationToken)
    {
        // The forward walk needs the cuts in ascending order. Each cut only folds in the events
        // after the previous cut.
        var cuts = cutDates.OrderBy(d => d).ToList();
        var totals = new Dictionary<DateOnly, decimal>();
        foreach (var cut in cuts)
            totals[cut] = 0m;
        // No cut dates gives an empty result without touching the database.
        if (cuts.Count == 0)
            return totals;

        var stockItems = await db.StockItems
            .AsNoTracking()
            .Where(s => s.CompanyId == companyId)
            .Select(s => new
            {
                s.Id,
                s.CostingMethod,
                s.OpeningStockQty,
                s.OpeningStockRate,
                s.PurchaseRate,
                s.StandardCostsJson
            })
            .ToListAsync(cancellationToken);

        if (stockItems.Count > 0)
        {
            var (defaultMethod, defaultDecimals) = await LoadCostingSettingsAsync(
                db, companyId, cancellationToken);
            // Events after the latest cut never reach any cut, so loading stops there.
            var movementsById = await LoadMovementsAsync(
                db, companyId, cuts[^1], cancellationToken);

            foreach (var stockItem in stockItems)
            {
                var method = StockCostingEngine.Resolve(stockItem.CostingMethod, defaultMethod);
                var input = ToCostInput(
                    stockItem.OpeningStockQty, stockItem.OpeningStockRate, stockItem.PurchaseRate,
                    stockItem.StandardCostsJson);
                var events = movementsById.GetValueOrDefault(stockItem.Id)
                    ?? new List<StockMovementEvent>();
                var state = StockCostingEngine.Begin(method, input, defaultDecimals);

                var eventIndex = 0;
                // The state as at the day's end: every event dated on or before the day has
                // been folded in, and the value between days is flat, so reading once after
                // the day's events is the same as walking through the day hour by hour.
                foreach (var cut in cuts)
                {
                    // The walk relies on each item's events being in date order. An earlier-dated
                    // event after a later one would be applied at the wrong cut.
                    while (eventIndex < events.Count
                        && events[eventIndex].Date <= cut)
                    {
                        state.Apply(events[eventIndex]);
                        eventIndex++;
                    }
                    // The state is read, not reset, so later cuts include every earlier event.
                    totals[cut] += state.CloseValue(cut);
                }
            }

            // Each cut is rounded once, after every item's unrounded value has been summed,
            // matching how the closing total is rounded.
            for (var i = 0; i < cuts.Count; i++)
                totals[cuts[i]] = Math.Round(totals[cuts[i]], 2, MidpointRounding.AwayFromZero);
        }

        // The closing-date override replaces the computed value at its date (where it
        // reconciles to the Tally sync stock) so a write-up at a restatement does not
        // appear as a spurious rise in the trend chart.
        var ledgerIds = await StockBasisResolver.GetStockLedgerIdsAsync(
            db, companyId, cancellationToken);
        // Without stock ledgers there is no override, and the computed totals stand.
        if (ledgerIds.Count > 0)
        {
            foreach (var cut in cuts)
            {
                // No start date is passed, so an override is looked for at each cut on its own.
                // Where one resolves, it replaces that cut's computed total outright.
                var over = await StockValueOverrideResolver.TryResolveTallySyncClosingAsync(
                    db, ledgerIds, cut, cut, cancellationToken);
                if (over.HasValue)
                    totals[cut] = Math.Round(over.Value, 2, MidpointRounding.AwayFromZero);
            }
        }

        return totals;
    }
}
