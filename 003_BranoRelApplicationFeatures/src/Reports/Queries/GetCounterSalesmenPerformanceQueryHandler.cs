/*
 * Builds a per-salesman sales report for one company from retail vouchers whose status value is 4.
 * It first fixes a date range, then loads one flattened row per voucher with its credit total and
 * item quantity. In memory it gives each voucher a salesman name from a chain of fallbacks. Rows
 * are then grouped by that name, rounded, ordered by sales amount and totalled. The database
 * context is only read, without tracking.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

public class GetCounterSalesmenPerformanceQueryHandler : IRequestHandler<GetCounterSalesmenPerformanceQuery, CounterSalesmanPerformanceReportDto>
{
    private readonly IApplicationDbContext _db;

    public GetCounterSalesmenPerformanceQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Only vouchers whose type category is one of these two count as retail sales.
    /// </summary>
    private static readonly VoucherCategory[] RetailCategories = { VoucherCategory.Sales, VoucherCategory.PosInvoice };

    public async Task<CounterSalesmanPerformanceReportDto> Handle(GetCounterSalesmenPerformanceQuery request, CancellationToken cancellationToken)
    {
        // The default range is anchored on the company's latest status-4 voucher date rather than
        // the calendar, falling back to the business clock when the company has none.
        var currentDate = await _db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == request.CompanyId && (int)v.Status == 4)
            .Select(v => (DateOnly?)v.VoucherDate)
            .MaxAsync(cancellationToken) ?? BranoRel.Application.Common.BusinessClock.Today;

        // With no dates given and a latest voucher on the 17th of a month, the range runs from the
        // 1st of that month through the 17th.
        var fromDate = request.FromDate ?? new DateOnly(currentDate.Year, currentDate.Month, 1);
        var toDate = request.ToDate ?? currentDate;

        // Amount sums credit-side lines except those narrated "Tax", and quantity sums the
        // voucher's item lines. Vouchers without a voucher type are excluded.
        var flatData = await _db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == request.CompanyId && (int)v.Status == 4 && v.VoucherDate >= fromDate && v.VoucherDate <= toDate && v.VoucherType != null && RetailCategories.Contains(v.VoucherType.Category))
            .Select(v => new 
            {
                Id = v.Id,
                VoucherNumber = v.VoucherNumber,
                VoucherDate = v.VoucherDate,
                Narration = v.Narration,
                ReferenceNumber = v.ReferenceNumber,
                CashierName = v.CashierName,
                PartyExecutive = v.PartyLedgerId != null ? _db.Ledgers.Where(l => l.Id == v.PartyLedgerId).Select(l => l.AssignedExecutive).FirstOrDefault() : null,
                PartyExecutiveId = v.PartyLedgerId != null ? _db.Ledgers.Where(l => l.Id == v.PartyLedgerId).Select(l => l.AssignedExecutiveId).FirstOrDefault() : null,
                TotalAmount = _db.VoucherLines.Where(vl => vl.VoucherId == v.Id && vl.Side == BalanceType.Credit && vl.Narration != "Tax").Sum(vl => vl.Amount),
                TotalQty = _db.VoucherItemLines.Where(vil => vil.VoucherId == v.Id).Sum(vil => vil.Quantity)
            })
            .ToListAsync(cancellationToken);

        // With nothing in range, the report still carries the resolved dates, with zero totals.
        if (flatData.Count == 0)
        {
            return new CounterSalesmanPerformanceReportDto(fromDate, toDate, Array.Empty<CounterSalesmanPerformanceDto>(), 0m, 0);
        }

        var grouped = flatData.Select(v => 
        {
            // Name sources are tried in order: ledger executive, reference prefix, narration tag,
            // then cashier, with "General Counter" when none applies. The id always comes from the
            // ledger executive, whatever supplied the name.
            string salesmanName = "General Counter";
            Guid? salesmanId = v.PartyExecutiveId;

            if (!string.IsNullOrWhiteSpace(v.PartyExecutive))
            {
                salesmanName = v.PartyExecutive.Trim();
            }
            else if (!string.IsNullOrWhiteSpace(v.ReferenceNumber) && (v.ReferenceNumber.StartsWith("CSM:") || v.ReferenceNumber.StartsWith("SM:")))
            {
                // "SM:A:B" splits into three parts and yields "A", so text after a second colon is
                // dropped.
                var parts = v.ReferenceNumber.Split(':', StringSplitOptions.None);
                if (parts.Length > 1 && !string.IsNullOrWhiteSpace(parts[1]))
                    salesmanName = parts[1].Trim();
            }
            else if (!string.IsNullOrWhiteSpace(v.Narration) && (v.Narration.Contains("Counter Salesman:") || v.Narration.Contains("Salesman:")))
            {
                // Every matching line overwrites the name, so the last tagged line wins.
                var lines = v.Narration.Split(new[] { '|', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var line in lines)
                {
                    var trimmed = line.Trim();
                    if (trimmed.StartsWith("Counter Salesman:", StringComparison.OrdinalIgnoreCase))
                        salesmanName = trimmed.Substring("Counter Salesman:".Length).Trim();
                    else if (trimmed.StartsWith("Salesman:", StringComparison.OrdinalIgnoreCase))
                        salesmanName = trimmed.Substring("Salesman:".Length).Trim();
                }
            }
            else if (!string.IsNullOrWhiteSpace(v.CashierName))
            {
                // The prefix keeps cashier groups apart from a salesman with the same plain name.
                salesmanName = $"Cashier ({v.CashierName.Trim()})";
            }

            return new { v.Id, SalesmanName = salesmanName, SalesmanId = salesmanId, v.TotalAmount, v.TotalQty };
        });

        // Grouping is by exact name text, so names that differ in case or spelling form separate
        // rows.
        var list = grouped
            .GroupBy(x => x.SalesmanName)
            .Select(g => {
                var count = g.Count();
                var amount = Math.Round(g.Sum(x => x.TotalAmount), 2, MidpointRounding.AwayFromZero);
                var qty = Math.Round(g.Sum(x => x.TotalQty), 2, MidpointRounding.AwayFromZero);
                // The average divides the already rounded amount, so 100.01 over 3 invoices gives
                // 33.34.
                var avg = count > 0 ? Math.Round(amount / count, 2, MidpointRounding.AwayFromZero) : 0m;
                // The group takes the first non-null id it finds, so groups named only from
                // references or narration may have no id.
                var sId = g.FirstOrDefault(x => x.SalesmanId.HasValue)?.SalesmanId;
                return new CounterSalesmanPerformanceDto(g.Key, amount, count, avg, qty, sId);
            })
            .OrderByDescending(x => x.SalesAmount)
            .ToList();

        // Grand totals add the rounded per-group amounts, so they can differ slightly from
        // rounding the raw overall sum.
        var totalSalesAmount = list.Sum(i => i.SalesAmount);
        var totalInvoices = list.Sum(x => x.InvoiceCount);

        return new CounterSalesmanPerformanceReportDto(
            fromDate,
            toDate,
            list,
            totalSalesAmount,
            totalInvoices
        );
    }
}
