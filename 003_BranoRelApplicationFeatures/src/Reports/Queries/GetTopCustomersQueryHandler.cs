/*
 * Ranks a company's customer ledgers by net sales turnover over a date window. Handle loads the
 * company's account groups and ledgers and keeps ledgers whose group, or an ancestor group, is
 * named Sundry Debtors. It then takes the latest posted voucher date on those ledgers as an
 * anchor. The window is the explicit range when both dates are given; otherwise it is the
 * financial year or the current month, ending at that anchor. QueryLinesForDateRange fetches the
 * matching voucher lines, which Handle nets per ledger, filters and ranks.
 */
using System.Text.RegularExpressions;
using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Top customers (sundry debtors) by sales-counted turnover for a fiscal year
/// or an arbitrary date window.
///
/// The debtor set is resolved at query-time: every ledger whose account group,
/// or any ancestor of it, carries the standard "Sundry Debtors" name counts as
/// a customer.
/// </summary>
public class GetTopCustomersQueryHandler : IRequestHandler<GetTopCustomersQuery, TopCustomersDto>
{
    private readonly IApplicationDbContext _db;

    public GetTopCustomersQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<TopCustomersDto> Handle(GetTopCustomersQuery request, CancellationToken cancellationToken)
    {
        // ── Debtor-root set, walked at query-time ────────────────────────────
        var allGroups = await _db.AccountGroups
            .AsNoTracking()
            .Where(g => g.CompanyId == request.CompanyId)
            .ToListAsync(cancellationToken);

        // Lookup by group id, used to resolve a ledger's group when the navigation is not loaded
        // and to walk parent chains in IsDebtorGroup.
        var groupMap = allGroups.ToDictionary(g => g.Id);

        // Every ledger of the company is a candidate; the loop below keeps only those classified
        // as debtors.
        var roots = await _db.Ledgers
            .AsNoTracking()
            .Include(l => l.AccountGroup)
            .Where(l => l.CompanyId == request.CompanyId)
            .ToListAsync(cancellationToken);

        var debtorRootIds = new HashSet<Guid>();
        // Holds the names reported for each ranked ledger; a ledger id missing here would show as
        // "(unknown customer)".
        var debtorRootNames = new Dictionary<Guid, string>();
        foreach (var root in roots)
        {
            // A ledger whose group resolves neither through the navigation nor through groupMap is
            // not treated as a debtor.
            var effectiveGroup = root.AccountGroup ?? (groupMap.TryGetValue(root.AccountGroupId, out var resolved) ? resolved : null);
            if (effectiveGroup != null && IsDebtorGroup(effectiveGroup, groupMap))
            {
                debtorRootIds.Add(root.Id);
                debtorRootNames[root.Id] = root.Name;
            }
        }

        // With no debtor ledgers the voucher queries are skipped, and the range echoes the
        // requested dates or today.
        if (debtorRootIds.Count == 0)
        {
            var fallbackFrom = request.FromDate ?? BusinessClock.Today;
            var fallbackTo = request.ToDate ?? BusinessClock.Today;
            return new TopCustomersDto(fallbackFrom, fallbackTo, Array.Empty<TopCustomerDto>());
        }

        // The ledger ids are passed as a list so that Contains can filter ledgers inside both
        // database queries.
        var debtorList = debtorRootIds.ToList();

        // Latest posted voucher date for this company + this debtor set.
        var latestBookDateQuery =
            from line in _db.VoucherLines.AsNoTracking()
            join voucher in _db.Vouchers.AsNoTracking() on line.VoucherId equals voucher.Id
            where voucher.CompanyId == request.CompanyId
                && voucher.Status == VoucherStatus.Posted
                && debtorList.Contains(line.LedgerId)
            select (DateOnly?)voucher.VoucherDate;

        // MaxAsync over a nullable projection yields null when no posted debtor voucher exists,
        // so the range then anchors on today.
        DateOnly latestBookDate = await latestBookDateQuery.MaxAsync(cancellationToken) ?? BusinessClock.Today;

        // ── Resolve date range per scope ─────────────────────────────────────
        DateOnly dateFrom, dateTo;
        // Both dates must be present for this branch. With only one date, the financial-year
        // branch ignores a lone FromDate but still uses a lone ToDate as the end.
        if (request.FromDate is { } explicitFrom && request.ToDate is { } explicitTo)
        {
            // Explicit range supplied — use it as-is.
            dateFrom = explicitFrom;
            dateTo = explicitTo;
        }
        else if (request.Scope == TopCustomersScope.FinancialYear)
        {
            var company = await _db.Companies
                .AsNoTracking()
                .FirstOrDefaultAsync(c => c.Id == request.CompanyId, cancellationToken);

            var fyStart = company?.CurrentFinancialYearFrom
                          ?? new DateOnly(latestBookDate.Year, 4, 1);
            // Only the month of the company's start is kept, and only when that start falls on day
            // 1. A start of 1 January gives month 1, while 15 January or any April start gives
            // April.
            var fyMonth = fyStart.Month != 4 && fyStart.Day == 1 ? fyStart.Month : 4;

            const int fyDay = 1;
            // The year is chosen so that the year start falls on or before the anchor. With an
            // anchor of 10 Feb 2024 and an April start, February is before April, so the range
            // begins 1 Apr 2023.
            int fyYear = latestBookDate.Month >= fyMonth ? latestBookDate.Year : latestBookDate.Year - 1;

            dateFrom = new DateOnly(fyYear, fyMonth, fyDay);
            dateTo = request.ToDate ?? latestBookDate;
        }
        else
        {
            // Month to date by default: an anchor of 10 Feb 2024 gives 1 Feb 2024 to 10 Feb 2024.
            dateFrom = request.FromDate ?? new DateOnly(latestBookDate.Year, latestBookDate.Month, 1);
            dateTo = request.ToDate ?? latestBookDate;
        }

        var lines = await QueryLinesForDateRange(
            request.CompanyId,
            dateFrom,
            dateTo,
            debtorList,
            cancellationToken);

        // Netting, filtering and ranking run in memory on the fetched lines. Ledgers whose rounded
        // net is zero or negative are dropped, and Take returns nothing when Limit is zero or
        // negative.
        var rows = lines
            .GroupBy(l => l.LedgerId)
            .Select(g =>
            {
                // Only debit-side lines of sales and delivery notes add to the total, and only
                // credit-side lines of credit notes subtract. For example, a 1000 sales debit with
                // a 150 credit-note credit nets to 850. Lines on the opposite side of either kind
                // are ignored.
                decimal debitTotal = g.Where(x => x.Category != VoucherCategory.CreditNote && x.Side == BalanceType.Debit).Sum(x => x.Amount);
                decimal creditNoteTotal = g.Where(x => x.Category == VoucherCategory.CreditNote && x.Side == BalanceType.Credit).Sum(x => x.Amount);
                decimal aggregate = debitTotal - creditNoteTotal;

                // Rounds away from zero, so 10.005 becomes 10.01. InvoiceCount counts distinct
                // vouchers other than credit notes, so several lines on one voucher count once.
                return new TopCustomerDto(
                    LedgerId: g.Key,
                    Name: debtorRootNames.GetValueOrDefault(g.Key, "(unknown customer)"),
                    Amount: Math.Round(aggregate, 2, MidpointRounding.AwayFromZero),
                    Count: g.Where(x => x.Category != VoucherCategory.CreditNote).Select(l => l.VoucherId).Distinct().Count());
            })
            .Where(c => c.Amount > 0m)
            .OrderByDescending(c => c.Amount)
            .Take(request.Limit)
            .ToList();

        return new TopCustomersDto(dateFrom, dateTo, rows);
    }

    /// <summary>
    /// True if the group, or any ancestor via <paramref name="groupMap"/>'s
    /// ParentGroupId chain, carries the standard Sundry Debtors name.
    /// </summary>
    private static bool IsDebtorGroup(AccountGroup group, Dictionary<Guid, AccountGroup> groupMap)
    {
        // Tracking visited ids ends the walk if parent links form a cycle.
        AccountGroup? current = group;
        var seen = new HashSet<Guid>();
        while (current != null && seen.Add(current.Id))
        {
            // Matches "Sundry Debtor" or "Sundry Debtors" as whole words, in any case and with any
            // whitespace between them; a null name never matches.
            if (Regex.IsMatch(current.Name ?? "", @"\bSundry\s+Debtors?\b", RegexOptions.IgnoreCase))
                return true;

            // A parent id absent from the map ends the walk with a false result.
            if (current.ParentGroupId == null || !groupMap.TryGetValue(current.ParentGroupId.Value, out current))
                break;
        }
        return false;
    }

    /// <summary>
    /// Both bounds are inclusive. Vouchers without a voucher type are excluded before their
    /// category is read.
    /// </summary>
    private async Task<List<LineDto>> QueryLinesForDateRange(
        Guid companyId,
        DateOnly fromDate,
        DateOnly toDate,
        List<Guid> debtorLedgerIds,
        CancellationToken cancellationToken)
    {
        var result = await _db.VoucherLines.AsNoTracking()
            .Join(
                _db.Vouchers.AsNoTracking(),
                line => line.VoucherId,
                voucher => voucher.Id,
                (line, voucher) => new { line, voucher })
            .Where(x =>
                x.voucher.CompanyId == companyId
                && x.voucher.Status == VoucherStatus.Posted
                && x.voucher.VoucherDate >= fromDate
                && x.voucher.VoucherDate <= toDate
                && debtorLedgerIds.Contains(x.line.LedgerId)
                && x.voucher.VoucherType != null
                && SalesCategories.Contains(x.voucher.VoucherType.Category))
            .Select(x => new LineDto(
                x.line.LedgerId,
                x.line.Side,
                x.line.Amount,
                x.voucher.Id,
                x.voucher.VoucherType!.Category))
            .ToListAsync(cancellationToken);

        return result;
    }

    /// <summary>Sales-counted voucher categories (CreditNote is subtracted).</summary>
    private static readonly VoucherCategory[] SalesCategories =
    {
        VoucherCategory.Sales,
        VoucherCategory.DeliveryNote,
        VoucherCategory.CreditNote,
    };

    /// <summary>
    /// A flattened voucher line carrying the voucher id, so that Handle can count distinct
    /// invoices.
    /// </summary>
    private record LineDto(Guid LedgerId, BalanceType Side, decimal Amount, Guid VoucherId, VoucherCategory Category);
}
