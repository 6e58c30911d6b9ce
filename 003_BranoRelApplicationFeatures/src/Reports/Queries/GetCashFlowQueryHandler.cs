/*
 * Builds a monthly cash-flow report for one company from posted vouchers. It checks that the
 * company exists, fills in a default date range and finds the company's cash and bank ledgers. It
 * then loads every posted voucher line on those ledgers within the range and groups the lines into
 * month buckets. Each month and the grand total get an inflow, an outflow and a net figure.
 */
using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

public class GetCashFlowQueryHandler : IRequestHandler<GetCashFlowQuery, CashFlowDto>
{
    private readonly IApplicationDbContext _db;
    public GetCashFlowQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<CashFlowDto> Handle(
        GetCashFlowQuery request,
        CancellationToken cancellationToken)
    {
        // An unknown company id stops the query with NotFoundException before any ledger or
        // voucher data is read.
        var company = await _db.Companies.AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException("Company", request.CompanyId);

        // Default range uses the business clock.
        var toDate       = request.ToDate   ?? BusinessClock.Today;
        // With no FromDate, the range starts at the financial-year start that the helper derives
        // from toDate.
        var fromDate     = request.FromDate ?? FinancialYearHelper.GetCurrentFinancialYearStart(toDate);

        var cashBankLedgerIds = await CashFlowHelper.GetCashAndBankLedgerIdsAsync(
            _db, request.CompanyId, cancellationToken);

        var months = CashFlowHelper.BuildMonthBuckets(fromDate, toDate);

        var monthDtos = new List<CashFlowMonthDto>();

        // With no cash or bank ledgers, every month bucket is still returned with zero amounts,
        // and the voucher query is skipped.
        if (cashBankLedgerIds.Count == 0)
        {
            monthDtos = months
                .Select(m => new CashFlowMonthDto(m.Label, m.Start, 0m, 0m, 0m))
                .ToList();

            return new CashFlowDto(fromDate, toDate, monthDtos, 0m, 0m, 0m);
        }

        // Load Debit/Credit movement on cash-bank ledgers
        var lines = await _db.VoucherLines.AsNoTracking()
            .Join(
                _db.Vouchers.AsNoTracking(),
                line => line.VoucherId,
                voucher => voucher.Id,
                (line, voucher) => new { line, voucher })
            .Where(x =>
                x.voucher.CompanyId == request.CompanyId &&
                x.voucher.Status == VoucherStatus.Posted &&
                x.voucher.VoucherDate >= fromDate &&
                x.voucher.VoucherDate <= toDate &&
                cashBankLedgerIds.Contains(x.line.LedgerId))
            .Select(x => new
            {
                x.voucher.VoucherDate,
                x.line.Side,
                x.line.Amount
            })
            .ToListAsync(cancellationToken);

        foreach (var m in months)
        {
            // Both bucket bounds are inclusive, and the filtering runs in memory over the already
            // loaded lines.
            var bucket = lines.Where(l => l.VoucherDate >= m.Start && l.VoucherDate <= m.End).ToList();
            // A debit to a cash or bank ledger counts as inflow and a credit as outflow, so a
            // debit of 500 and a credit of 200 in one month give a net of 300.
            var inflow  = bucket.Where(l => l.Side == BalanceType.Debit).Sum(l => l.Amount);
            var outflow = bucket.Where(l => l.Side == BalanceType.Credit).Sum(l => l.Amount);
            monthDtos.Add(new CashFlowMonthDto(m.Label, m.Start, inflow, outflow, inflow - outflow));
        }

        // The report totals are sums of the monthly rows.
        return new CashFlowDto(
            fromDate,
            toDate,
            monthDtos,
            monthDtos.Sum(r => r.Inflow),
            monthDtos.Sum(r => r.Outflow),
            monthDtos.Sum(r => r.NetFlow));
    }
}
