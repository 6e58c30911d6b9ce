/*
 * Ranks one company's customer ledgers by net sales over a date range. Handle loads the company's
 * account groups and ledgers and keeps ledgers whose group, or any ancestor group, is named like
 * Sundry Debtors, optionally limited to a chosen group and its descendants. It then reads posted
 * sales, POS and credit-note voucher lines for those ledgers and nets them per ledger. Ledgers
 * with a positive net are sorted from highest to lowest, numbered from 1 and totalled.
 */
using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using System.Text.RegularExpressions;

namespace BranoRel.Application.Features.Reports.Queries;

public class GetTopCustomerListQueryHandler
    : IRequestHandler<GetTopCustomerListQuery, TopCustomerListDto>
{
    private readonly IApplicationDbContext _db;

    /// <summary>
    /// Credit notes are included here so that their credits can be subtracted when the lines are
    /// netted.
    /// </summary>
    private static readonly VoucherCategory[] SalesCategories =
    {
        VoucherCategory.Sales, VoucherCategory.CreditNote, VoucherCategory.PosInvoice
    };

    public GetTopCustomerListQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<TopCustomerListDto> Handle(GetTopCustomerListQuery request,
        CancellationToken cancellationToken)
    {
        var today    = BusinessClock.Today;
        // By default the period runs from the first day of the To month through today.
        var toDate   = request.ToDate   ?? today;
        var fromDate = request.FromDate ?? new DateOnly(toDate.Year, toDate.Month, 1);

        var groups = await _db.AccountGroups.AsNoTracking()
            .Where(g => g.CompanyId == request.CompanyId)
            .ToListAsync(cancellationToken);

        // Used for the parent-group walk and as a fallback when a ledger's AccountGroup navigation
        // is not loaded.
        var groupMap = groups.ToDictionary(g => g.Id);

        // Resolve optional AccountGroupId filter into the full set of group Ids to include
        HashSet<Guid>? filterGroupIds = request.AccountGroupId.HasValue
            ? GroupHierarchyHelper.AccountGroupAndDescendants(groups, request.AccountGroupId.Value)
            : null;

        // Load ledgers once - filter by AccountGroup chain for Sundry Debtors.
        // Supports BOTH the Tally default ("Sundry Debtors") AND custom names
        // that embed the phrase, e.g. "Trade Sundry Debtors (Local)".
        var ledgers = await _db.Ledgers.AsNoTracking()
            .Include(l => l.AccountGroup)
            .Where(l => l.CompanyId == request.CompanyId)
            .ToListAsync(cancellationToken);

        // Walks from the group up through its parents. The seen set ends the loop on a cycle, and
        // a parent missing from groupMap sets cur to null, which also ends it. The regex matches
        // "Sundry Debtor" or "Sundry Debtors" as whole words, in any case and with any whitespace
        // between the words.
        bool IsSundryDebtorsGroup(AccountGroup group)
        {
            var cur = group;
            var seen = new HashSet<Guid>();
            while (cur is not null && seen.Add(cur.Id))
            {
                if (Regex.IsMatch(cur.Name ?? "", @"\bSundry\s+Debtors?\b",
                        RegexOptions.IgnoreCase))
                    return true;
                if (cur.ParentGroupId is null) break;
                groupMap.TryGetValue(cur.ParentGroupId.Value, out cur);
            }
            return false;
        }

        var result = new Dictionary<Guid, (string LedgerName, string GroupName)>();
        foreach (var l in ledgers)
        {
            var group = l.AccountGroup ?? (groupMap.TryGetValue(l.AccountGroupId, out var g) ? g : null);
            if (group is null || !IsSundryDebtorsGroup(group)) continue;
            // Only the ledger's own group is checked against the filter, so a ledger passes only
            // if its direct group is the chosen group or one of its descendants.
            if (filterGroupIds is not null && !filterGroupIds.Contains(l.AccountGroupId)) continue;

            // Keyed by ledger Id so the ranked rows can look their display names up later.
            result[l.Id] = (l.Name, group.Name);
        }

        // Returning here skips the voucher query entirely when no debtor ledger qualifies; the
        // total is then zero.
        if (result.Count == 0)
            return new TopCustomerListDto(fromDate, toDate, Array.Empty<TopCustomerListLineDto>(), 0m);

        var debtorIds = result.Keys.ToList();

        var rows = await _db.VoucherLines.AsNoTracking()
            .Join(_db.Vouchers.AsNoTracking(), line => line.VoucherId, voucher => voucher.Id,
                  (line, voucher) => new { line, voucher })
            .Where(x => x.voucher.CompanyId == request.CompanyId
                     && x.voucher.Status == VoucherStatus.Posted
                     && x.voucher.VoucherDate >= fromDate && x.voucher.VoucherDate <= toDate
                     && debtorIds.Contains(x.line.LedgerId)
                     && x.voucher.VoucherType != null
                     && SalesCategories.Contains(x.voucher.VoucherType.Category))
            .Select(x => new
            {
                x.line.LedgerId, x.line.Side, x.line.Amount, VoucherId = x.voucher.Id, Category = x.voucher.VoucherType!.Category
            })
            .ToListAsync(cancellationToken);

        // Net by ledger: SalesAmount (Dr) less CreditNote (Cr)
        var ranked = rows.GroupBy(l => l.LedgerId)
            .Select(g =>
            {
                // Sales and POS lines count only on the debit side, and credit notes count only on
                // the credit side. For example, Sales Dr 1000 and CreditNote Cr 150 give a net of
                // 850.
                var debit  = g.Where(x => x.Category != VoucherCategory.CreditNote && x.Side == BalanceType.Debit).Sum(x => x.Amount);
                var credit = g.Where(x => x.Category == VoucherCategory.CreditNote && x.Side == BalanceType.Credit).Sum(x => x.Amount);
                var net    = debit - credit;
                // 10.125 rounds to 10.13. Count is the number of distinct vouchers, credit notes
                // included, because a voucher can have several lines for the same ledger.
                return new { LedgerId = g.Key, Net = Math.Round(net, 2, MidpointRounding.AwayFromZero),
                    Count = g.Select(x => x.VoucherId).Distinct().Count() };
            })
            .Where(x => x.Net > 0)
            .OrderByDescending(x => x.Net)
            .ToList();

        var lines = new List<TopCustomerListLineDto>();
        int rank  = 0;
        foreach (var r in ranked)
        {
            // Ranks start at 1 and follow the sort order, so ledgers with equal nets still get
            // distinct, consecutive ranks.
            rank++;
            var info = result[r.LedgerId];
            lines.Add(new TopCustomerListLineDto(
                r.LedgerId, info.LedgerName, info.GroupName, r.Net, r.Count, rank));
        }

        // The total adds the rounded values of the listed ledgers only, so ledgers with a zero or
        // negative net do not reduce it.
        return new TopCustomerListDto(fromDate, toDate, lines, lines.Sum(l => l.SalesValue));
    }
}
