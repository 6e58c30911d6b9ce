/*
 * Builds a per-salesman sales performance report for one company over a date range. Handle first
 * settles the range, then loads posted sales-category voucher lines whose ledger has an assigned
 * executive, and looks up the names of the executives found. Everything else is aggregated in
 * memory, grouped by executive: a signed sales amount, voucher and customer counts, the top ten
 * customers, and a month-by-month trend.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using DisplayBalanceType = BranoRel.Domain.Enums.BalanceType;

namespace BranoRel.Application.Features.Reports.Queries;

public class GetSalesmenPerformanceQueryHandler
    : IRequestHandler<GetSalesmenPerformanceQuery, SalesmanPerformanceReportDto>
{
    private readonly IApplicationDbContext _db;
    // Each voucher line is projected with its raw Amount, its Side and
    // the voucher Category. The sales amount is the Debits of all
    // non-CreditNote lines MINUS the Credits of CreditNote lines.
    private static readonly VoucherCategory[] SalesCategories =
        { VoucherCategory.Sales, VoucherCategory.PosInvoice };

    public GetSalesmenPerformanceQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<SalesmanPerformanceReportDto> Handle(GetSalesmenPerformanceQuery request, CancellationToken cancellationToken)
    {
        // With no ToDate, the latest voucher date in the whole Vouchers set is used, not only this
        // company's. If there are no vouchers at all, today's UTC date is used.
        var toDate = request.ToDate ?? await _db.Vouchers.MaxAsync(v => (DateOnly?)v.VoucherDate, cancellationToken) ?? DateOnly.FromDateTime(DateTime.UtcNow);
        // Both bounds are inclusive in the query below, so the default window covers 31 days.
        var fromDate = request.FromDate ?? toDate.AddDays(-30);

        // Lines are tied to a salesman through the ledger's AssignedExecutiveId, not through the
        // voucher. Lines whose ledger has no executive are dropped here. ToListAsync materialises
        // the rows, so the grouping that follows runs in memory.
        var rows = await _db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == request.CompanyId && v.Status == VoucherStatus.Posted && v.VoucherDate >= fromDate && v.VoucherDate <= toDate && SalesCategories.Contains(v.VoucherType.Category))
            .SelectMany(v => v.Lines
                .Where(l => l.Ledger.AssignedExecutiveId != null)
                .Select(l => new
                {
                    VoucherId = v.Id,
                    l.LedgerId,
                    LedgerName = l.Ledger.Name,
                    l.Side,
                    l.Amount,
                    AssignedExecutiveId = l.Ledger.AssignedExecutiveId!.Value,
                    v.VoucherDate,
                    v.VoucherType.Category
                }))
            .ToListAsync(cancellationToken);

        // The distinct executive IDs let all names be fetched in one query. An ID with no matching
        // Salesmen row simply has no dictionary entry.
        var salesmanIds = rows.Select(r => r.AssignedExecutiveId).Distinct().ToList();
        var salesmanNames = await _db.Salesmen.AsNoTracking().Where(s => salesmanIds.Contains(s.Id)).ToDictionaryAsync(s => s.Id, s => s.Name, cancellationToken);

        // Rows are grouped once per executive. The final sort puts reps with a non-zero amount
        // first, because descending order places true before false, and then sorts by amount from
        // highest to lowest.
        var byRep = rows.GroupBy(l => l.AssignedExecutiveId).Select(g =>
        {
            // The salesman's sales amount for the range is the Debits of
            // non-CreditNote lines minus the Credits of CreditNote lines.
            var salesDebits = g.Where(x => x.Category != VoucherCategory.CreditNote && x.Side == DisplayBalanceType.Debit).Sum(x => x.Amount);
            // Example: Debits of 500 on sales lines and Credits of 200 on CreditNote lines give a
            // sales amount of 300.
            var salesCredits = g.Where(x => x.Category == VoucherCategory.CreditNote && x.Side == DisplayBalanceType.Credit).Sum(x => x.Amount);
            var salesAmt = salesDebits - salesCredits;
            // Per-customer attribution — same signed rule, grouped by
            // (LedgerId, LedgerName).
            var topCustomers = g.GroupBy(l => new { l.LedgerId, l.LedgerName }).Select(cg =>
            {
                // Customers with a zero or negative net amount are filtered out after rounding.
                // Amounts are rounded to 2 places with midpoints away from zero, so 12.345 becomes
                // 12.35. Each customer's voucher count counts distinct vouchers, so several lines
                // on one voucher count once.
                var cgSalesDebits = cg.Where(x => x.Category != VoucherCategory.CreditNote && x.Side == DisplayBalanceType.Debit).Sum(x => x.Amount);
                var cgSalesCredits = cg.Where(x => x.Category == VoucherCategory.CreditNote && x.Side == DisplayBalanceType.Credit).Sum(x => x.Amount);
                return new SalesmanCoreCustomerDto(
                    cg.Key.LedgerId,
                    cg.Key.LedgerName,
                    Math.Round(cgSalesDebits - cgSalesCredits, 2, MidpointRounding.AwayFromZero),
                    cg.Select(x => x.VoucherId).Distinct().Count());
            }).Where(c => c.SalesAmount > 0).OrderByDescending(c => c.SalesAmount).Take(10).ToList();
            // Per-(rep, year, month) sales — same signed derivation.
            var monthlyTrend = g.GroupBy(x => new { x.VoucherDate.Year, x.VoucherDate.Month })
                .Select(mg =>
                {
                    var mSalesDebits = mg.Where(x => x.Category != VoucherCategory.CreditNote && x.Side == DisplayBalanceType.Debit).Sum(x => x.Amount);
                    var mSalesCredits = mg.Where(x => x.Category == VoucherCategory.CreditNote && x.Side == DisplayBalanceType.Credit).Sum(x => x.Amount);
                    var mSales = mSalesDebits - mSalesCredits;
                    // The day-1 DateTime is used only to format the label, which follows the
                    // current culture's month names.
                    var monthStart = new DateTime(mg.Key.Year, mg.Key.Month, 1);
                    return new SalesmanMonthlyTrendDto(
                        monthStart.ToString("MMM yyyy"),
                        mg.Key.Year,
                        mg.Key.Month,
                        Math.Round(mSales, 2, MidpointRounding.AwayFromZero),
                        mg.Select(x => x.VoucherId).Distinct().Count());
                })
                .OrderBy(m => m.Year).ThenBy(m => m.Month)
                .ToList();
            // An executive ID with no name entry is reported as "(unknown salesman)" instead of
            // throwing.
            return new SalesmanPerformanceDto(
                g.Key,
                salesmanNames.GetValueOrDefault(g.Key, "(unknown salesman)"),
                Math.Round(salesAmt, 2, MidpointRounding.AwayFromZero),
                // Count of distinct vouchers in the range.
                g.Select(x => x.VoucherId).Distinct().Count(),
                g.Select(x => x.LedgerId).Distinct().Count(),
                topCustomers,
                monthlyTrend);
        }).OrderByDescending(x => x.SalesAmount != 0).ThenByDescending(x => x.SalesAmount).ToList();

        // The total adds up the per-rep amounts that were already rounded, then rounds that sum
        // again.
        return new SalesmanPerformanceReportDto(
            fromDate, toDate,
            Items: byRep,
            TotalSalesAmount: Math.Round(byRep.Sum(i => i.SalesAmount), 2, MidpointRounding.AwayFromZero));
    }
}
