/*
 * Builds two top-customer rankings for a company: one for the month of its latest posted debtor
 * voucher, and one for the financial year up to that date. Handle first picks the debtor ledgers.
 * It takes them from a resolved account group and its descendants, or, when none resolves, from
 * groups under a group named like Sundry Debtors, found by IsUnderSundryDebtors. It then finds the
 * latest posted voucher date on those ledgers and derives both date windows from it. It loads the
 * sales and credit-note lines for the wider window in one query, and BuildTopCustomers nets, ranks
 * and cuts each window in memory.
 */
using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using System.Text.RegularExpressions;

namespace BranoRel.Application.Features.Reports.Queries;

public class GetTopCustomersMonthAndYearQueryHandler
    : IRequestHandler<GetTopCustomersMonthAndYearQuery, TopCustomersMonthAndYearDto>
{
    private readonly IApplicationDbContext _db;

    /// <summary>
    /// Only vouchers of these two categories are loaded; the line query tests each voucher type's
    /// category against this array.
    /// </summary>
    private static readonly VoucherCategory[] SalesCategories =
    { VoucherCategory.Sales, VoucherCategory.CreditNote };

    public GetTopCustomersMonthAndYearQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<TopCustomersMonthAndYearDto> Handle(
        GetTopCustomersMonthAndYearQuery request,
        CancellationToken cancellationToken)
    {
        // 1️⃣  Load all account groups + ledgers ────────────────────────────────
        var allGroups = await _db.AccountGroups
            .AsNoTracking()
            .Where(g => g.CompanyId == request.CompanyId)
            .ToListAsync(cancellationToken);

        // Id lookup used for the ledger group fallback below and for the parent walk in
        // IsUnderSundryDebtors.
        var groupMap = allGroups.ToDictionary(g => g.Id);

        var allLedgers = await _db.Ledgers
            .AsNoTracking()
            .Include(l => l.AccountGroup)
            .Where(l => l.CompanyId == request.CompanyId)
            .ToListAsync(cancellationToken);

        // 2️⃣  Resolve debtor ledger IDs ─────────────────────────────────────────
        // Priority: resolved account group → name fallback
        var configuredGroupId = await ReportConfigurationResolver.ResolveAccountGroupIdAsync(
            _db, request.CompanyId, "TopCustomers", request.AccountGroupId, cancellationToken);

        // Null means no group was resolved, which switches every ledger to the name-based test
        // below.
        HashSet<Guid>? debtorGroupScope = configuredGroupId.HasValue
            ? GroupHierarchyHelper.AccountGroupAndDescendants(allGroups, configuredGroupId.Value)
            : null;

        var debtorLedgerIds = new HashSet<Guid>();
        var debtorLedgerMap = new Dictionary<Guid, string>();

        foreach (var ledger in allLedgers)
        {
            // When the included navigation is null, the group is looked up by AccountGroupId in
            // groupMap; a ledger with neither fails the name test.
            var group = ledger.AccountGroup
                        ?? (groupMap.TryGetValue(ledger.AccountGroupId, out var g) ? g : null);

            // A resolved scope is matched on the ledger's AccountGroupId alone, without using the
            // group object.
            bool inDebtorScope = debtorGroupScope != null
                ? debtorGroupScope.Contains(ledger.AccountGroupId)
                : group != null && IsUnderSundryDebtors(group, groupMap);

            if (inDebtorScope)
            {
                debtorLedgerIds.Add(ledger.Id);
                debtorLedgerMap[ledger.Id] = ledger.Name;
            }
        }

        // With no debtor ledgers, both windows collapse to today's business date with empty lists,
        // and no voucher is queried.
        if (debtorLedgerIds.Count == 0)
        {
            var today = BusinessClock.Today;
            return new TopCustomersMonthAndYearDto(
                today, today, Array.Empty<TopCustomerDto>(),
                today, today, Array.Empty<TopCustomerDto>());
        }

        var debtorList = debtorLedgerIds.ToList();

        // 3️⃣  Find the latest posted debtor voucher date ───────────────────────
        var voucherDates = await _db.VoucherLines
            .AsNoTracking()
            .Join(_db.Vouchers.AsNoTracking(),
                  line => line.VoucherId,
                  voucher => voucher.Id,
                  (line, voucher) => new { line, voucher })
            .Where(x =>
                x.voucher.CompanyId == request.CompanyId &&
                (int)x.voucher.Status == (int)VoucherStatus.Posted &&
                debtorList.Contains(x.line.LedgerId))
            .Select(x => (DateOnly?)x.voucher.VoucherDate)
            .MaxAsync(cancellationToken);

        // The DateOnly? projection makes MaxAsync return null instead of throwing when no posted
        // line exists on a debtor ledger; any voucher category counts here.
        var latestVoucherDate = voucherDates ?? BusinessClock.Today;

        var company = await _db.Companies
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == request.CompanyId, cancellationToken);

        // A missing company or unset financial-year start falls back to April 1 of the latest
        // voucher's year.
        var currentFyStart = company?.CurrentFinancialYearFrom
                             ?? new DateOnly(latestVoucherDate.Year, 4, 1);

        // Only the start's month is used, and only when the start is the first of a month other
        // than April; any other start, such as July 15, yields April, while a January 1 start
        // gives month 1.
        var fyStartClock = currentFyStart.Month != 4 && currentFyStart.Day == 1 ? currentFyStart.Month : 4;
        // The year opens in the latest voucher's calendar year once its month has reached the
        // start month, otherwise in the year before: with an April start, a latest date in
        // February gives April 1 of the previous year, one in June gives April 1 of the same year.
        var fyYear       = latestVoucherDate.Month >= fyStartClock ? latestVoucherDate.Year : latestVoucherDate.Year - 1;
        var fyFromDate   = new DateOnly(fyYear, fyStartClock, 1);
        // Both windows end on the latest voucher date, not on today.
        var fyToDate     = latestVoucherDate;
        var monthFromDate = new DateOnly(latestVoucherDate.Year, latestVoucherDate.Month, 1);
        var monthToDate   = latestVoucherDate;

        // Taking the earlier start lets one query cover both windows, which are then split by date
        // in memory.
        var queryFromDate = fyFromDate < monthFromDate ? fyFromDate : monthFromDate;

        // Lines are kept only for posted vouchers of this company that have a voucher type of a
        // sales category and that fall on a debtor ledger.
        var rawLines = await _db.VoucherLines
            .AsNoTracking()
            .Join(_db.Vouchers.AsNoTracking(),
                  line => line.VoucherId,
                  voucher => voucher.Id,
                  (line, voucher) => new { line, voucher })
            .Where(x =>
                x.voucher.CompanyId == request.CompanyId &&
                (int)x.voucher.Status == (int)VoucherStatus.Posted &&
                x.voucher.VoucherDate >= queryFromDate &&
                x.voucher.VoucherDate <= fyToDate &&
                debtorList.Contains(x.line.LedgerId) &&
                x.voucher.VoucherType != null &&
                SalesCategories.Contains(x.voucher.VoucherType.Category))
            .Select(x => new LineDto(
                x.line.LedgerId,
                x.line.Side,
                x.line.Amount,
                x.voucher.Id,
                x.voucher.VoucherType!.Category,
                x.voucher.VoucherDate))
            .ToListAsync(cancellationToken);

        // 5️⃣  Aggregate into top-customers per period ───────────────────────────
        var monthCustomers = BuildTopCustomers(
            rawLines.Where(l => l.VoucherDate >= monthFromDate && l.VoucherDate <= monthToDate),
            debtorLedgerMap,
            request.Limit);

        var yearCustomers = BuildTopCustomers(
            rawLines.Where(l => l.VoucherDate >= fyFromDate && l.VoucherDate <= fyToDate),
            debtorLedgerMap,
            request.Limit);

        return new TopCustomersMonthAndYearDto(
            monthFromDate, monthToDate, monthCustomers,
            fyFromDate, fyToDate, yearCustomers);
    }

    // ─────────────────────────────────────────────────────────────────────────

    private List<TopCustomerDto> BuildTopCustomers(
        IEnumerable<LineDto>        scoped,
        Dictionary<Guid, string>    debtorLedgerMap,
        int                         limit)
        => scoped
            .GroupBy(l => l.LedgerId)
            .Select(g =>
            {
                // Debit lines on non-return vouchers count as sales. Credit lines of the
                // CreditNote (sales return) category are subtracted from them, and other lines add nothing.
                decimal debit = g.Where(x => x.Category != VoucherCategory.CreditNote && x.Side == BalanceType.Debit)
                                 .Sum(x => x.Amount);
                // Credit lines on sales vouchers and debit lines on credit notes count for neither
                // side; for example, sales debits of 1000 and a credit-note credit of 250 net to
                // 750.
                decimal credit = g.Where(x => x.Category == VoucherCategory.CreditNote && x.Side == BalanceType.Credit)
                                  .Sum(x => x.Amount);
                decimal netAmount = debit - credit;

                // The voucher count takes distinct vouchers over all the ledger's lines in the
                // window, including those that add nothing. The amount is rounded to two places,
                // halves away from zero. Customers whose rounded net is zero or negative are
                // dropped before ranking, and at most limit remain.
                return new TopCustomerDto(
                    g.Key,
                    debtorLedgerMap.GetValueOrDefault(g.Key, "(unknown customer)"),
                    Math.Round(netAmount, 2, MidpointRounding.AwayFromZero),
                    g.Select(l => l.VoucherId).Distinct().Count());
            })
            .Where(c => c.Amount > 0)
            .OrderByDescending(c => c.Amount)
            .Take(limit)
            .ToList();

    // ─────────────────────────────────────────────────────────────────────────

    private static bool IsUnderSundryDebtors(
        BranoRel.Domain.Entities.Accounting.AccountGroup group,
        Dictionary<Guid, BranoRel.Domain.Entities.Accounting.AccountGroup> groupMap)
    {
        var current = group;
        // Ids already seen stop the walk if parent links form a cycle; the walk also ends when a
        // parent id is absent from groupMap.
        var visited = new HashSet<Guid>();
        while (current is not null && visited.Add(current.Id))
        {
            // Matches Sundry Debtor or Sundry Debtors as whole words in any case, with any
            // whitespace between; a null name is treated as empty and never matches.
            if (Regex.IsMatch(current.Name ?? "", @"\bSundry\s+Debtors?\b",
                              RegexOptions.IgnoreCase))
                return true;
            current = current.ParentGroupId.HasValue
                      && groupMap.TryGetValue(current.ParentGroupId.Value, out var parent)
                ? parent : null;
        }
        return false;
    }

    /// <summary>
    /// Carries category and date with each line so both windows can be filtered and netted without
    /// another query.
    /// </summary>
    private record LineDto(
        Guid         LedgerId,
        BalanceType  Side,
        decimal      Amount,
        Guid         VoucherId,
        VoucherCategory Category,
        DateOnly     VoucherDate);
}
