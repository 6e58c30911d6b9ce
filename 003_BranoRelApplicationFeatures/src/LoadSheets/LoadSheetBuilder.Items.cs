/*
 * Builds a lookup of item headers for one company's stock items. It runs one query for the items,
 * then resolves their unit and group ids to display text with two more lookups, and joins the
 * results in memory. Global query filters are bypassed, so filtered-out rows still resolve.
 */
using BranoRel.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.LoadSheets;

public static partial class LoadSheetBuilder
{
    /// <summary>
    /// Item header (name, code, group, units, pack factor, weight, GST
    /// rate) for the given stock items. Unknown stock items are ABSENT
    /// from the dictionary. Presentation falls back to "(item removed)".
    /// </summary>
    public static async Task<Dictionary<Guid, ItemInfo>> LoadItemsAsync(
        IApplicationDbContext db, Guid companyId, IEnumerable<Guid> stockItemIds, CancellationToken ct)
    {
        var ids = stockItemIds.Distinct().ToList();
        // An empty or all-duplicate-free empty input returns an empty dictionary without querying.
        if (ids.Count == 0) return new();

        var items = await db.StockItems.IgnoreQueryFilters().AsNoTracking()
            .Where(s => s.CompanyId == companyId && ids.Contains(s.Id))
            .Select(s => new
            {
                s.Id, s.Name, s.PartNumber, s.ItemGroupId,
                s.UnitId, s.AlternateUnitId,
                s.AlternateUnitConversionFactor,
                s.GrossWeight, s.NetWeight, s.GstRatePercent,
            })
            .ToListAsync(ct);
        // Primary and alternate unit ids are gathered together, so a single query resolves both.
        var unitIds = items.Select(i => i.UnitId).Concat(items.Where(i => i.AlternateUnitId.HasValue).Select(i => i.AlternateUnitId!.Value)).Distinct().ToList();
        // The display text is the unit symbol, or the unit name when the symbol is blank.
        var units = await db.Units.IgnoreQueryFilters().AsNoTracking()
            .Where(u => unitIds.Contains(u.Id)).ToDictionaryAsync(u => u.Id, u => string.IsNullOrWhiteSpace(u.Symbol) ? u.Name : u.Symbol, ct);
        var groupIds = items.Where(i => i.ItemGroupId.HasValue).Select(i => i.ItemGroupId!.Value).Distinct().ToList();
        // The group query is skipped when no item has a group.
        var groups = groupIds.Count == 0 ? new Dictionary<Guid, string>() : await db.StockItemGroups.IgnoreQueryFilters().AsNoTracking()
            .Where(g => groupIds.Contains(g.Id)).ToDictionaryAsync(g => g.Id, g => g.Name, ct);

        // A missing primary unit shows as "PCS". Weight prefers gross, then net, then zero, so
        // gross null with net 2.5 gives 2.5.
        return items.ToDictionary(i => i.Id, i => new ItemInfo(
            i.Id, i.Name, i.PartNumber,
            i.ItemGroupId.HasValue ? groups.GetValueOrDefault(i.ItemGroupId.Value) : null,
            units.GetValueOrDefault(i.UnitId, "PCS"),
            i.AlternateUnitId.HasValue ? units.GetValueOrDefault(i.AlternateUnitId.Value) : null,
            i.AlternateUnitConversionFactor,
            i.GrossWeight ?? i.NetWeight ?? 0m, i.GstRatePercent ?? 0m));
    }
}
