using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Common;

/// <summary>
/// Decides, per company, whether the period result / Balance Sheet "Closing Stock" are sourced from
/// the stock ledgers or from the imported stock master baseline.
/// </summary>
public static class StockBasisResolver
{
    /// <summary>True for the Stock-in-Hand group name (spaces, hyphens and underscores ignored, case-insensitive).</summary>
    public static bool IsStockGroupName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        // Splitting on space, hyphen and underscore and rejoining with one space normalises the
        // name. "Stock-In__Hand" and "stock in hand" compare equal.
        var n = string.Join(' ', name.Split([' ', '-', '_'], StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();
        return n == "stock in hand";
    }

    /// <summary>Stock ledger accounts in the stock basis: ledgers in the official Stock-in-Hand group + "Stock in Trade".</summary>
    public static bool IsStockLedgerName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        var n = string.Join(' ', name.Split([' ', '-', '_'], StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();
        return n == "stock in hand" || n == "stock in trade";
    }

    // Walk up the parent chain (bounded) to test whether the group is a stock group.
    private static bool IsStockGroupAccount(Dictionary<Guid, (string Name, Guid? ParentGroupId)> groupById, Guid groupId)
    {
        var current = groupId;
        // The 64-hop cap ends the walk if the parent links form a cycle. A group id missing from
        // the company's groups ends it too, returning false.
        for (var hops = 0; hops < 64 && groupById.TryGetValue(current, out var g); hops++)
        {
            if (IsStockGroupName(g.Name)) return true;
            // A null or empty parent id marks a root group, so the walk stops there.
            if (g.ParentGroupId is null || g.ParentGroupId == Guid.Empty) break;
            current = g.ParentGroupId.Value;
        }
        return false;
    }

    /// <summary>The company's stock-basis ledger ids (may be empty).</summary>
    public static async Task<List<Guid>> GetStockLedgerIdsAsync(IApplicationDbContext db, Guid companyId, CancellationToken ct)
    {
        var groups = await db.AccountGroups.AsNoTracking()
            .Where(g => g.CompanyId == companyId)
            .Select(g => new { g.Id, g.Name, g.ParentGroupId })
            .ToListAsync(ct);
        var groupById = groups
            .ToDictionary(g => g.Id, g => (g.Name, g.ParentGroupId));

        var ledgers = await db.Ledgers.AsNoTracking()
            .Where(l => l.CompanyId == companyId && l.IsActive)
            .Select(l => new { l.Id, l.Name, l.AccountGroupId })
            .ToListAsync(ct);
        // A ledger qualifies through its group chain or through its own name, so inactive ledgers
        // are never included.
        return ledgers
            .Where(l => IsStockGroupAccount(groupById, l.AccountGroupId) || IsStockLedgerName(l.Name))
            .Select(l => l.Id).ToList();
    }

    /// <summary>
    /// Uses the company's explicit setting when present; otherwise the basis is inferred from the
    /// stock ledgers' opening balances and postings.
    /// </summary>
    public static async Task<StockBasis> ResolveAsync(IApplicationDbContext db, Guid companyId, CancellationToken ct)
    {
        var setting = await db.Companies.AsNoTracking()
            .Where(c => c.Id == companyId)
            .Select(c => c.UseStockLedgerForFinancials)
            .FirstOrDefaultAsync(ct);

        var stockIds = await GetStockLedgerIdsAsync(db, companyId, ct);

        // An explicit company setting wins even when the company has no stock ledgers. The second
        // argument records that the basis was not inferred.
        if (setting.HasValue)
            return new StockBasis(setting.Value, false, stockIds);

        // Un-toggled company: the stock ledgers are used only when one has a non-zero opening
        // balance or any voucher entry; otherwise the stock master basis stays.
        var openings = stockIds.Count > 0
            ? await db.Ledgers.AsNoTracking().Where(l => stockIds.Contains(l.Id)).Select(l => l.OpeningBalance).ToListAsync(ct)
            : [];

        // Any non-zero opening balance, debit or credit, is enough to switch to the ledger basis.
        // Voucher lines are queried only when every opening is zero.
        var material = openings.Any(b => b != 0m);
        if (!material && stockIds.Count > 0)
        {
            material = await db.VoucherLines.AsNoTracking().AnyAsync(v => stockIds.Contains(v.LedgerId), ct);
        }

        return new StockBasis(material, true, stockIds);
    }

    /// <summary>
    /// Per-stock-ledger opening + closing valuation, period-aware:
    /// opening = balance at (fromDate - 1 day), or its opening override;
    /// closing = balance at the end date, or its closing override.
    /// Zero-both groups are dropped.
    /// </summary>
    public static async Task<(decimal Opening, decimal Closing, List<StockGroupValuationDto> ByGroup)> GetLedgerStockAsync(
        IApplicationDbContext db, Guid companyId, StockBasis basis,
        DateOnly fromDate, DateOnly toDate, CancellationToken ct)
    {
        if (basis.StockLedgerIds.Count == 0)
            return (0m, 0m, []);

        // Opening stock is the balance at the close of the day before the period starts. Example:
        // fromDate 2024-04-01 gives a cutoff of 2024-03-31. DateOnly.MinValue has no earlier day,
        // so it is kept as is, since AddDays(-1) would throw.
        var openingCutoff = fromDate > DateOnly.MinValue ? fromDate.AddDays(-1) : DateOnly.MinValue;

        var openings = await LedgerBalanceCalculator.GetClosingBalancesForLedgersAsync(
            db, companyId, basis.StockLedgerIds, openingCutoff, ct);
        var closings = await LedgerBalanceCalculator.GetClosingBalancesForLedgersAsync(
            db, companyId, basis.StockLedgerIds, toDate, ct);

        // A ledger missing from the opening results gets 0 through GetValueOrDefault, so a ledger
        // with no history before the period opens at zero.
        var openingById = openings.ToDictionary(b => b.LedgerId, b => b.Net);

        var openingOverrides = await StockValueOverrideResolver.ResolveOpeningPerLedgerAsync(
            db, basis.StockLedgerIds, fromDate, ct);
        var closingOverrides = await StockValueOverrideResolver.ResolveClosingPerLedgerAsync(
            db, basis.StockLedgerIds, fromDate, toDate, ct);

        // Rows come from the closing balances. A ledger that appears only in the opening results
        // is not listed, and its value is not counted.
        var groups = closings
            .Select(c => new StockGroupValuationDto(
                c.LedgerId,
                c.LedgerName,
                openingOverrides.TryGetValue(c.LedgerId, out var oo) ? oo : openingById.GetValueOrDefault(c.LedgerId),
                closingOverrides.TryGetValue(c.LedgerId, out var co) ? co : c.Net))
            .Where(g => g.OpeningValue != 0m || g.ClosingValue != 0m)
            .OrderBy(g => g.GroupName)
            .ToList();

        // Both totals are summed after the zero-both rows are dropped. Those rows contribute
        // nothing, so the totals are unchanged by the filter.
        var opening = groups.Sum(g => g.OpeningValue);
        var closing = groups.Sum(g => g.ClosingValue);
        return (opening, closing, groups);
    }
}
