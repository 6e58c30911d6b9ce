using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

public class GetTopGpCustomersQueryHandler
    : IRequestHandler<GetTopGpCustomersQuery, TopGpCustomersDto>
{
    private readonly IApplicationDbContext _db;
    public GetTopGpCustomersQueryHandler(IApplicationDbContext db) { _db = db; }

    /// <summary>
    /// Per-customer salesvalue, COGS, and GP over a date window, ranked by
    /// gross profit. Costing comes from the per-item FIFO engine.
    /// </summary>
    public async Task<TopGpCustomersDto> Handle(
        GetTopGpCustomersQuery request, CancellationToken cancellationToken)
    {
        var today    = BusinessClock.Today;
        // Missing dates default to the To month to date, e.g. the 1st through today.
        var toDate   = request.ToDate   ?? today;
        var fromDate = request.FromDate ?? new DateOnly(toDate.Year, toDate.Month, 1);

        // 1. customer ledger ids in scope.
        //
        // A ledger counts as a customer when its parent group's ancestry
        // passes through a 'Sundry Debtors' node. When the user picked an
        // AccountGroup, the ledger's group must also lie within that
        // group's subtree.
        var groups = await _db.AccountGroups
            .AsNoTracking()
            .Where(g => g.CompanyId == request.CompanyId)
            .ToListAsync(cancellationToken);

        var groupMap = groups.ToDictionary(g => g.Id);

        // Resolve the user's drilled-in subtree once, so the per-ledger
        // checks below become O(1) HashSet lookups.
        var filterSubtree = request.AccountGroupId is { } sel
            ? GroupHierarchyHelper.AccountGroupAndDescendants(groups, sel)
            : null;

        // Resolve every ledger of the company first, then apply the
        // Sundry-Debtors and subtree tests in memory below.
        var customerLedgers = await _db.Ledgers
            .AsNoTracking()
            .Include(l => l.AccountGroup)
            .Where(l => l.CompanyId == request.CompanyId)
            .ToListAsync(cancellationToken);

        // Predicate: does the group's ancestor chain pass through a
        // 'Sundry Debtors' node? Walked upward with cycle protection.
        bool IsInSundryDebtorsChain(AccountGroup group)
        {
            AccountGroup? current = group;
            var visited = new HashSet<Guid>();
            // visited.Add returns false on a repeated id, ending the walk if the parent links form
            // a loop.
            while (current != null && visited.Add(current.Id))
            {
                // Matches 'Sundry Debtor' or 'Sundry Debtors' as whole words in any case and with
                // any spacing.
                if (System.Text.RegularExpressions.Regex.IsMatch(
                        current.Name ?? "", @"\bSundry\s+Debtors?\b",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    return true;
                if (current.ParentGroupId is null) break;
                // A parent id missing from this company's groups ends the walk, treating the chain
                // as not debtor.
                if (!groupMap.TryGetValue(current.ParentGroupId.Value, out current)) break;
            }
            return false;
        }

        var debtorPairs = new Dictionary<Guid, (string Name, string? ParentGroupName)>();
        foreach (var l in customerLedgers)
        {
            // Fall back to the company-wide group map when the navigation
            // property was not loaded.
            var parent = l.AccountGroup
                ?? (groupMap.TryGetValue(l.AccountGroupId, out var p) ? p : null);
            if (parent is null) continue;
            if (!IsInSundryDebtorsChain(parent)) continue;

            // Optional user-drill intersection (O(1) HashSet membership).
            if (filterSubtree is not null && !filterSubtree.Contains(l.AccountGroupId)) continue;

            debtorPairs[l.Id] = (l.Name, parent.Name);
        }

        // Returning early skips the voucher query and the costing run when no ledger qualifies.
        if (debtorPairs.Count == 0)
            return new TopGpCustomersDto(fromDate, toDate, Array.Empty<TopGpCustomerLineDto>(),
                0m, 0m, 0m, 0m);

        var debtorIds = debtorPairs.Keys.ToHashSet();

        // 2. per (voucher, ledger) line ids for those ledgers in window
        var scoped = await _db.VoucherLines.AsNoTracking()
            .Join(_db.Vouchers.AsNoTracking(),
                line => line.VoucherId,
                voucher => voucher.Id,
                (line, voucher) => new { line, voucher })
            .Where(x => x.voucher.CompanyId == request.CompanyId
                && x.voucher.Status == BranoRel.Domain.Enums.VoucherStatus.Posted
                && x.voucher.VoucherDate >= fromDate
                && x.voucher.VoucherDate <= toDate
                && debtorIds.Contains(x.line.LedgerId)
                && x.voucher.VoucherType != null
                && (
                    // Sales Invoice / Sales Return — customer line on the debit side
                    ((x.voucher.VoucherType.Category == BranoRel.Domain.Enums.VoucherCategory.Sales
                      || x.voucher.VoucherType.Category == BranoRel.Domain.Enums.VoucherCategory.CreditNote)
                     && x.line.Side == BranoRel.Domain.Enums.BalanceType.Debit)
                    // Credit Note — customer line on the credit side
                    || (x.voucher.VoucherType.Category == BranoRel.Domain.Enums.VoucherCategory.CreditNote
                        && x.line.Side == BranoRel.Domain.Enums.BalanceType.Credit)
                ))
            .Select(x => new { VoucherId = x.voucher.Id, x.line.LedgerId })
            .ToListAsync(cancellationToken);

        // A voucher with several customer lines in scope is attributed only to the first ledger
        // returned; grouping by voucher keeps one owner per voucher so its COGS events are never
        // counted twice.
        var voucherToLedger = scoped
            .GroupBy(x => x.VoucherId)
            .ToDictionary(g => g.Key, g => g.First().LedgerId);

        // No qualifying voucher in the window means the FIFO replay would attribute nothing, so it
        // is skipped.
        if (voucherToLedger.Count == 0)
            return new TopGpCustomersDto(fromDate, toDate, Array.Empty<TopGpCustomerLineDto>(),
                0m, 0m, 0m, 0m);

        // 3. per-item FIFO up to the end of the window.
        var snapshot = await StockCostingCalculator.ComputeAsync(
            _db, request.CompanyId, toDate, cancellationToken);

        // 4. aggregate per ledger (sales + cogs). The engine replays the
        //    whole history, so events are bounded to [fromDate, toDate]
        //    here and attributed to the customer via their voucher.
        var byLedger = new Dictionary<Guid, (decimal sales, decimal cogs)>();
        // The snapshot key is unused; each item's events are attributed through their voucher id
        // alone.
        foreach (var (_, item) in snapshot)
        {
            foreach (var ev in item.CogsEvents)
            {
                if (ev.Category != BranoRel.Domain.Enums.VoucherCategory.Sales
                    && ev.Category != BranoRel.Domain.Enums.VoucherCategory.CreditNote
                    && ev.Category != BranoRel.Domain.Enums.VoucherCategory.CreditNote)
                    continue;
                // The snapshot covers history up to toDate, so events before fromDate must be
                // dropped here or earlier sales would inflate the window.
                if (ev.VoucherDate < fromDate || ev.VoucherDate > toDate) continue;
                // Events from vouchers outside the scoped set, such as other customers or
                // unsubmitted documents, are ignored.
                if (!voucherToLedger.TryGetValue(ev.VoucherId, out var ledgerId)) continue;
                var cur = byLedger.TryGetValue(ledgerId, out var c) ? c : (sales: 0m, cogs: 0m);
                byLedger[ledgerId] = (cur.sales + ev.SalesValue, cur.cogs + ev.Cogs);
            }
        }

        var rankedUnsorted = byLedger
            .Select(kv => new
            {
                LedgerId = kv.Key,
                SalesValue = Math.Round(kv.Value.sales, 2, MidpointRounding.AwayFromZero),
                Cogs       = Math.Round(kv.Value.cogs,  2, MidpointRounding.AwayFromZero),
                GrossProfit = Math.Round(kv.Value.sales - kv.Value.cogs, 2, MidpointRounding.AwayFromZero)
            })
            .Where(x => x.SalesValue != 0 || x.GrossProfit != 0)
            .OrderByDescending(x => x.GrossProfit)
            .ToList();

        var items = new List<TopGpCustomerLineDto>();
        var rank = 0;
        // Rank counts from 1 in descending GP order; equal GP values still get distinct ranks.
        foreach (var r in rankedUnsorted)
        {
            rank++;
            // If the ledger is absent, pair stays default with a null Name, so the placeholder
            // name is shown.
            debtorPairs.TryGetValue(r.LedgerId, out var pair);
            items.Add(new TopGpCustomerLineDto(
                LedgerId:   r.LedgerId,
                CustomerName: pair.Name ?? "(unknown customer)",
                AccountGroupName: pair.ParentGroupName,
                SalesValue: r.SalesValue,
                Cogs:       r.Cogs,
                GrossProfit: r.GrossProfit,
                GrossProfitPercent: r.SalesValue == 0 ? 0 : Math.Round(r.GrossProfit / r.SalesValue * 100m, 2, MidpointRounding.AwayFromZero),
                Rank: rank));
        }

        var totalSales = items.Sum(l => l.SalesValue);
        var totalCogs  = items.Sum(l => l.Cogs);
        // Total GP is taken from the rounded sales and cost totals, so it can differ by a cent
        // from the sum of the per-line GrossProfit values, which are rounded separately.
        var totalGp    = totalSales - totalCogs;
        return new TopGpCustomersDto(fromDate, toDate, items,
            totalSales, totalCogs, totalGp,
            totalSales == 0 ? 0 : Math.Round(totalGp / totalSales * 100m, 2, MidpointRounding.AwayFromZero));
    }
}
