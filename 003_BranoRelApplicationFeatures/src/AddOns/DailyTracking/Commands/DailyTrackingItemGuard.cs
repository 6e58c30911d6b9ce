using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.AddOns.DailyTracking.Commands;

/// <summary>
/// Sheet rows must reference an item that still belongs to the company (soft-deleted
/// or a confused/stale client payload otherwise hits the FK as a generic DB error).
/// </summary>
public static class DailyTrackingItemGuard
{
    /// <summary>
    /// Throws when any distinct id is not a stock item of this company; passes silently when the
    /// list is empty.
    /// </summary>
    public static async Task EnsureItemsBelongAsync(
        IApplicationDbContext db, Guid companyId, IEnumerable<Guid> stockItemIds, CancellationToken ct)
    {
        // Duplicates are removed first, so a count mismatch means only unknown or foreign ids: two
        // rows for one item compare as one.
        var ids = stockItemIds.Distinct().ToList();
        if (ids.Count == 0) return;

        var found = await db.StockItems.AsNoTracking()
            .Where(s => s.CompanyId == companyId && ids.Contains(s.Id))
            .Select(s => s.Id)
            .ToListAsync(ct);

        // Example: 5 distinct ids and 3 matched gives 2 missing; the message reports how many, not
        // which ones.
        var missing = ids.Count - found.Count;
        if (missing > 0)
            throw new ValidationAppException(new Dictionary<string, string[]>
            {
                ["Items"] = [$"{missing} item(s) on this sheet are not items of this company (deleted, or from another company). Reload the sheet and save again."],
            });
    }
}
