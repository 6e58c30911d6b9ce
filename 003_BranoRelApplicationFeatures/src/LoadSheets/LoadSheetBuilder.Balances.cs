/*
 * Works out ledger balances in two database queries and merges them in memory. The voucher-type
 * and voucher filters stay unexecuted queries, so they run as subqueries inside the line
 * aggregation. Opening balances are read separately, and the movement totals are added on top.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.LoadSheets;

public static partial class LoadSheetBuilder
{
    /// <summary>
    /// Current balance per ledger (debit positive): the signed opening balance plus the Dr − Cr movement
    /// of this company's posted vouchers, leaving out the non-posting order categories. An empty id set
    /// yields an empty map.
    /// </summary>
    public static async Task<Dictionary<Guid, decimal>> BalancesAsync(IApplicationDbContext db, Guid companyId,
        IReadOnlyCollection<Guid> ledgerIds, CancellationToken ct)
    {
        // Duplicate ids are removed before they reach the SQL IN list, and an empty set skips both
        // queries.
        var ids = ledgerIds.Distinct().ToList();
        if (ids.Count == 0) return new Dictionary<Guid, decimal>();

        var excluded = new[] { VoucherCategory.SalesOrder, VoucherCategory.PurchaseOrder };
        var countedTypes = db.VoucherTypes
            .Where(t => t.CompanyId == companyId && !excluded.Contains(t.Category))
            .Select(t => t.Id);
        var posted = db.Vouchers
            .Where(v => v.CompanyId == companyId && v.Status == VoucherStatus.Posted
                        && countedTypes.Contains(v.VoucherTypeId))
            .Select(v => v.Id);

        var movements = await db.VoucherLines
            .AsNoTracking()
            .Where(l => ids.Contains(l.LedgerId) && posted.Contains(l.VoucherId))
            .GroupBy(l => l.LedgerId)
            .Select(g => new
            {
                LedgerId = g.Key,
                Dr = g.Where(x => x.Side == BalanceType.Debit).Sum(x => x.Amount),
                Cr = g.Where(x => x.Side == BalanceType.Credit).Sum(x => x.Amount),
            })
            .ToListAsync(ct);

        // IgnoreQueryFilters lets ledgers hidden by global query filters still supply their
        // opening balance.
        var openings = await db.Ledgers
            .AsNoTracking()
            .IgnoreQueryFilters()
            .Where(l => ids.Contains(l.Id))
            .Select(l => new { l.Id, l.OpeningBalance, l.OpeningBalanceType })
            .ToListAsync(ct);

        // A credit opening is negated, so 500 Cr becomes -500.
        var balances = openings.ToDictionary(o => o.Id,
            o => o.OpeningBalanceType == BalanceType.Debit ? o.OpeningBalance : -o.OpeningBalance);
        foreach (var m in movements)
        {
            // A ledger with movements but no ledger row starts from 0. For example, 100 Dr opening
            // plus Dr 50 and Cr 30 gives 120. Ids found in neither query are absent from the
            // result.
            balances[m.LedgerId] = (balances.TryGetValue(m.LedgerId, out var opening) ? opening : 0m) + m.Dr - m.Cr;
        }
        return balances;
    }
}
