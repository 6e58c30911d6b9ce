/*
 * Builds a per-dealer quantity report from posted sales-category vouchers. The report has monthly
 * columns for the requested range, an average expectation based on last financial year, an
 * expectation for the same month last year, and running and projected figures for the current
 * month. The handler resolves the financial-year start and the date windows, then collects dealer
 * ledgers and target stock items from their group hierarchies. It loads the vouchers in one query
 * and sorts each voucher's signed quantity into four per-dealer dictionaries. A second pass builds
 * one line per dealer, sorts the lines and sums the column totals.
 */
using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Builds the Dealer-wise Qty Sales Analysis.
/// Sales quantity = sales and credit notes minus sales returns (Debit Note),
/// sourced from voucher item lines. Cumulative-method run rate with a growth % clamped to 10–20.
/// </summary>
public class GetDealerQtySalesAnalysisQueryHandler : IRequestHandler<GetDealerQtySalesAnalysisQuery, DealerQtySalesAnalysisDto>
{
    private readonly IApplicationDbContext _db;
    private static readonly VoucherCategory[] SalesCategories = { VoucherCategory.Sales, VoucherCategory.DebitNote, VoucherCategory.CreditNote };

    public GetDealerQtySalesAnalysisQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<DealerQtySalesAnalysisDto> Handle(GetDealerQtySalesAnalysisQuery request, CancellationToken cancellationToken)
    {
        var today = BusinessClock.Today;
        // A request of 25 becomes 20 and 5 becomes 10, so the multiplier always lies between 1.10
        // and 1.20; for example, 15 gives 1.15.
        var qgPercent = Math.Clamp(request.GrowthPercent, 10, 20);
        var growthMultiplier = 1 + qgPercent / 100m;

        var company = await _db.Companies.AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == request.CompanyId, cancellationToken);
        // If the company is not found or has no financial-year start, the year falls back to 1
        // April of today's calendar year.
        var financialYearStartDate = company?.CurrentFinancialYearFrom ?? new DateOnly(today.Year, 4, 1);

        // MonthKey arithmetic assumes 1st-of-month FY boundaries (the only shape this codebase produces).
        int fyStartMonth = financialYearStartDate.Day == 1 ? financialYearStartDate.Month : 4;

        // With fyStartMonth 4, 2024-02-10 maps to 2023-04-01 and 2024-05-10 maps to 2024-04-01.
        DateOnly FinancialYearStart(DateOnly d) =>
            new(d.Month >= fyStartMonth ? d.Year : d.Year - 1, fyStartMonth, 1);

        var fromDate = request.FromDate ?? FinancialYearStart(today);
        var toDate = request.ToDate ?? today;
        // Reversed dates are swapped rather than rejected.
        if (fromDate > toDate) (fromDate, toDate) = (toDate, fromDate);

        // The last financial year is the full year before the one containing fromDate. For
        // fromDate 2024-06-15 it runs from 2023-04-01 to 2024-03-31, so monthsToDate = 12*1 + 3 -
        // 4 + 1 = 12. Math.Max keeps the divisor at one or more.
        var lastFYStart = FinancialYearStart(fromDate).AddYears(-1);
        var lastFYEnd = FinancialYearStart(fromDate).AddDays(-1);
        int monthsToDate = Math.Max(1, (lastFYEnd.Year - lastFYStart.Year) * 12 + lastFYEnd.Month - lastFYStart.Month + 1);
        // This is the whole calendar month of toDate, one year back; toDate 2024-06-20 gives
        // 2023-06-01 to 2023-06-30.
        var lymtdFrom = new DateOnly(toDate.Year - 1, toDate.Month, 1);
        var lymtdEnd = lymtdFrom.AddMonths(1).AddDays(-1);

        var curMonthStart = new DateOnly(toDate.Year, toDate.Month, 1);
        int monthDays = DateTime.DaysInMonth(toDate.Year, toDate.Month);
        // The current month is measured only up to today. If toDate falls in a later month than
        // today, meAsOfDate is earlier than curMonthStart, so runningDay is 0 and no voucher
        // matches the current-month window.
        var meAsOfDate = toDate < today ? toDate : today;
        int runningDay = meAsOfDate < curMonthStart ? 0 : meAsOfDate.Day;

        var monthList = BuildMonthList(fromDate, toDate);
        // Maps (Year, Month) to a column position, so a voucher can find its column without a
        // search.
        var monthIndex = monthList
            .Select((m, i) => (m, i))
            .ToDictionary(x => (x.m.Year, x.m.Month), x => x.i);

        var accountGroups = await _db.AccountGroups.AsNoTracking()
            .Where(g => g.CompanyId == request.CompanyId)
            .ToListAsync(cancellationToken);
        var dealerGroupIds = GroupHierarchyHelper.AccountGroupAndDescendants(accountGroups, request.AccountGroupId);
        var accountGroupName = accountGroups
            .FirstOrDefault(g => g.Id == request.AccountGroupId)?.Name ?? "(unknown group)";

        var dealers = await _db.Ledgers.AsNoTracking()
            .Where(l => l.CompanyId == request.CompanyId && dealerGroupIds.Contains(l.AccountGroupId))
            .Select(l => new { l.Id, l.Name })
            .ToListAsync(cancellationToken);

        var stockGroups = await _db.StockItemGroups.AsNoTracking()
            .Where(g => g.CompanyId == request.CompanyId)
            .ToListAsync(cancellationToken);
        var itemGroupIds = GroupHierarchyHelper.StockGroupAndDescendants(stockGroups, request.ItemGroupId);
        var itemGroupName = stockGroups
            .FirstOrDefault(g => g.Id == request.ItemGroupId)?.Name ?? "(unknown group)";
        var targetItemIds = (await _db.StockItems.AsNoTracking()
            .Where(s => s.CompanyId == request.CompanyId && s.ItemGroupId.HasValue && itemGroupIds.Contains(s.ItemGroupId.Value))
            .Select(s => s.Id)
            .ToListAsync(cancellationToken)).ToHashSet();

        var monthLabelsReadonly = monthList.Select(m => m.ToString("MMM-yyyy")).ToList();

        // Returns early with an empty line list and zero totals when there are no dealers or no
        // target items; the header fields are still filled.
        if (dealers.Count == 0 || targetItemIds.Count == 0)
        {
            return new DealerQtySalesAnalysisDto(
                fromDate, toDate, monthLabelsReadonly, accountGroupName, itemGroupName,
                qgPercent, lastFYStart, lastFYEnd, toDate.ToString("MMM-yyyy"),
                new List<DealerQtySalesAnalysisLineDto>(), new decimal[monthList.Count],
                0m, 0m, 0m, runningDay, monthDays, 90m, 0m, 0m);
        }

        var dealerIds = dealers.Select(d => d.Id).ToHashSet();
        // The lower bound is the earlier of the two window starts and the upper bound is toDate,
        // so this single query covers every window used below.
        var queryFrom = lastFYStart < lymtdFrom ? lastFYStart : lymtdFrom;

        var vouchers = await _db.Vouchers
            .AsNoTracking()
            .Include(v => v.VoucherType)
            .Include(v => v.Lines)
            .Include(v => v.ItemLines)
            .Where(v => v.CompanyId == request.CompanyId
                        && v.Status == VoucherStatus.Posted
                        && v.VoucherDate >= queryFrom
                        && v.VoucherDate <= toDate
                        && v.VoucherType != null && SalesCategories.Contains(v.VoucherType!.Category))
            .ToListAsync(cancellationToken);

        var monthQty = new Dictionary<Guid, decimal[]>();
        var lastFyQty = new Dictionary<Guid, decimal>();
        var lymtdQty = new Dictionary<Guid, decimal>();
        var curMonthQty = new Dictionary<Guid, decimal>();

        foreach (var v in vouchers)
        {
            // The party is taken to be the ledger line with the largest Amount. If amounts tie,
            // the first such line in collection order wins. A voucher is skipped when that ledger
            // is not one of the dealers.
            var partyLine = v.Lines.OrderByDescending(l => l.Amount).FirstOrDefault();
            if (partyLine == null || !dealerIds.Contains(partyLine.LedgerId)) continue;
            var itemLines = v.ItemLines.Where(il => targetItemIds.Contains(il.StockItemId));
            decimal qty = itemLines.Sum(il => il.Quantity);
            // Vouchers with no lines for target items, or whose quantities cancel to zero, add
            // nothing.
            if (qty == 0m) continue;
            decimal signed = v.VoucherType!.Category == VoucherCategory.DebitNote ? -qty : qty;
            var dealerId = partyLine.LedgerId;
            var d = v.VoucherDate;

            // A voucher is not limited to one window: the same voucher can add to the monthly
            // columns, last year, the same month last year and the current month.
            if (d >= fromDate && d <= toDate && monthIndex.TryGetValue((d.Year, d.Month), out int idx))
            {
                // Each dealer's month array is created on its first in-range voucher and keeps one
                // slot per month column.
                if (!monthQty.TryGetValue(dealerId, out var arr)) { arr = new decimal[monthList.Count]; monthQty[dealerId] = arr; }
                arr[idx] += signed;
            }
            if (d >= lastFYStart && d <= lastFYEnd) lastFyQty[dealerId] = lastFyQty.GetValueOrDefault(dealerId) + signed;
            if (d >= lymtdFrom && d <= lymtdEnd) lymtdQty[dealerId] = lymtdQty.GetValueOrDefault(dealerId) + signed;
            if (d >= curMonthStart && d <= meAsOfDate) curMonthQty[dealerId] = curMonthQty.GetValueOrDefault(dealerId) + signed;
        }

        var lines = new List<DealerQtySalesAnalysisLineDto>();
        foreach (var dealer in dealers)
        {
            // Dealers with no matching vouchers still get a line, with all values zero.
            var quantities = monthQty.TryGetValue(dealer.Id, out var arr) ? arr : new decimal[monthList.Count];
            var total = quantities.Sum();

            // If last year's quantity was 1200 over 12 months and growth is 15%, then 1200 / 12 *
            // 1.15 = 115.00.
            var yearlyExpAvg = Math.Round(
                lastFyQty.GetValueOrDefault(dealer.Id) / monthsToDate * growthMultiplier,
                2, MidpointRounding.AwayFromZero);
            // A same-month-last-year quantity of 300 at 15% growth gives 345.00.
            var thisMonthExp = Math.Round(lymtdQty.GetValueOrDefault(dealer.Id) * growthMultiplier, 2, MidpointRounding.AwayFromZero);
            var curRunning = curMonthQty.GetValueOrDefault(dealer.Id);
            var projected = DealerQtyRunRate.Project(curRunning, runningDay, monthDays);
            var (qualGrowth, status) = DealerQtyRunRate.Evaluate(projected, thisMonthExp, runningDay);

            lines.Add(new DealerQtySalesAnalysisLineDto(
                dealer.Id, dealer.Name, yearlyExpAvg, thisMonthExp, quantities, total, curRunning,
                projected, qualGrowth, status));
        }

        // Lines are ordered by highest total first, with ties ordered by dealer name.
        lines = lines.OrderByDescending(l => l.TotalQuantity).ThenBy(l => l.DealerName).ToList();

        // Column totals are summed from the finished lines, so dealers without vouchers add zero.
        var monthTotals = new decimal[monthList.Count];
        foreach (var line in lines)
            for (int i = 0; i < monthList.Count; i++)
                monthTotals[i] += line.MonthlyQuantities[i];

        return new DealerQtySalesAnalysisDto(
            fromDate, toDate, monthLabelsReadonly, accountGroupName, itemGroupName,
            qgPercent, lastFYStart, lastFYEnd, toDate.ToString("MMM-yyyy"), lines, monthTotals,
            monthTotals.Sum(), lines.Sum(l => l.YearlyExpectedAvgCapacity), lines.Sum(l => l.ThisMonthExpectedCapacity),
            runningDay, monthDays, 90m, lines.Sum(l => l.CurrentMonthRunningQuantity), lines.Sum(l => l.ProjectedMonthQuantity));
    }

    /// <summary>
    /// Returns the first day of every month from fromDate's month through toDate's month,
    /// inclusive. For example, 2024-04-15 to 2024-06-02 gives Apr, May and Jun 2024. The list is
    /// never empty, because the caller's swap ensures fromDate is not after toDate.
    /// </summary>
    private static List<DateOnly> BuildMonthList(DateOnly fromDate, DateOnly toDate)
    {
        var result = new List<DateOnly>();
        var cursor = new DateOnly(fromDate.Year, fromDate.Month, 1);
        var end = new DateOnly(toDate.Year, toDate.Month, 1);
        while (cursor <= end)
        {
            result.Add(cursor);
            cursor = cursor.AddMonths(1);
        }
        return result;
    }
}
