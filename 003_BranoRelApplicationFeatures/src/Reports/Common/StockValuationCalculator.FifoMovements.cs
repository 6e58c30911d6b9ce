/*
 * Reads every item line of a company's posted vouchers in one untracked query, then returns each
 * stock item's movements in chronological order. Grouping and sorting run in memory after the rows
 * are loaded.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BranoRel.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Common;

/// <summary>
/// First-In-First-Out stock valuation engine.
///
/// Lot ordering is (VoucherDate, CreatedAtUtc, VoucherNumber). Movements are
/// taken from posted vouchers only, up to an optional cut-off date.
/// </summary>
public static partial class StockValuationCalculator
{
    /// <summary>
    /// A stock item with no matching lines gets no key, so callers must handle a missing entry.
    /// </summary>
    public static async Task<Dictionary<System.Guid, List<StockMovementEvent>>> BuildAsync(
        System.Guid companyId,
        IApplicationDbContext db,
        System.DateOnly? upTo = null,
        CancellationToken cancellationToken = default)
    {
        var vq = db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == companyId && v.Status == Domain.Enums.VoucherStatus.Posted);
        // The cut-off is inclusive: a voucher dated exactly on upTo is kept.
        if (upTo.HasValue) { var cut = upTo.Value; vq = vq.Where(v => v.VoucherDate <= cut); }

        // Flattening voucher and line fields into one projection makes the database return only
        // these columns.
        var rows = await vq.SelectMany(v => v.ItemLines.Select(il => new
        {
            il.StockItemId,
            v.VoucherDate,
            v.CreatedAtUtc,
            v.VoucherNumber,
            Category = v.VoucherType.Category,
            il.Quantity,
            il.Rate,
            il.Amount,
            il.IsInward
        })).ToListAsync(cancellationToken);

        // StockItemId becomes the dictionary key and is dropped from each event.
        return rows.GroupBy(r => r.StockItemId)
            .ToDictionary(
                g => g.Key,
                g => g.OrderBy(r => r.VoucherDate)
                      .ThenBy(r => r.CreatedAtUtc)
                      .ThenBy(r => r.VoucherNumber)
                      .Select(r => new StockMovementEvent(
                          r.VoucherDate, r.Category, r.IsInward, r.Quantity, r.Rate, r.Amount))
                      .ToList());
    }
}
