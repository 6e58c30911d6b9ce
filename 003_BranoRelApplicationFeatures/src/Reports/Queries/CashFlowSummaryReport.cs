using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Cash-flow summary report: every posted voucher that touches a cash or bank
/// ledger is classified by its net cash movement (debit on cash/bank = inflow,
/// credit = outflow). The voucher's non-cash lines are then totalled per
/// account group name.
/// </summary>
// The query record (GetCashFlowSummaryQuery) stands in GetCashFlowSummaryQuery.cs.

/// <summary>
/// Read-only query: every source is loaded with AsNoTracking, and nothing is written back.
/// </summary>
public class GetCashFlowSummaryQueryHandler : IRequestHandler<GetCashFlowSummaryQuery, CashFlowSummaryDto>
{
    private readonly IApplicationDbContext _db;

    public GetCashFlowSummaryQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<CashFlowSummaryDto> Handle(GetCashFlowSummaryQuery request, CancellationToken cancellationToken)
    {
        var cashBankLedgerIds = await CashFlowHelper.GetCashAndBankLedgerIdsAsync(
            _db, request.CompanyId, cancellationToken);

        if (cashBankLedgerIds.Count == 0)
        {
            // No cash/bank ledger exists, so no voucher can move cash.
            return new CashFlowSummaryDto(
                request.FromDate,
                request.ToDate,
                InflowLines: new List<CashFlowSummaryLineDto>(),
                TotalInflow: 0m,
                OutflowLines: new List<CashFlowSummaryLineDto>(),
                TotalOutflow: 0m);
        }

        // 1. Posted vouchers in range that touch a cash/bank ledger
        var voucherIds = await (from line in _db.VoucherLines.AsNoTracking()
                                join voucher in _db.Vouchers.AsNoTracking()
                                    on line.VoucherId equals voucher.Id
                                where voucher.CompanyId == request.CompanyId
                                   && voucher.Status == VoucherStatus.Posted
                                   && voucher.VoucherDate >= request.FromDate
                                   && voucher.VoucherDate <= request.ToDate
                                   && cashBankLedgerIds.Contains(line.LedgerId)
                                select voucher.Id)
            .Distinct()
            .ToListAsync(cancellationToken);

        // No posted voucher in range touched cash or bank, so both sides are empty and both totals
        // are zero.
        if (voucherIds.Count == 0)
        {
            return new CashFlowSummaryDto(
                request.FromDate,
                request.ToDate,
                InflowLines: new List<CashFlowSummaryLineDto>(),
                TotalInflow: 0m,
                OutflowLines: new List<CashFlowSummaryLineDto>(),
                TotalOutflow: 0m);
        }

        // 2. All lines on those vouchers, with their account group name
        //    (no group → "(Ungrouped)").
        var voucherLines = await (from line in _db.VoucherLines.AsNoTracking()
                                  join ledger in _db.Ledgers.AsNoTracking().Include(l => l.AccountGroup)
                                      on line.LedgerId equals ledger.Id
                                  where voucherIds.Contains(line.VoucherId)
                                  select new
                                  {
                                      // VoucherId is kept only so the lines can be regrouped per
                                      // voucher below.
                                      line.VoucherId,
                                      line.LedgerId,
                                      line.Side,
                                      line.Amount,
                                      GroupName = ledger.AccountGroup != null ? ledger.AccountGroup.Name : "(Ungrouped)",
                                  })
            .ToListAsync(cancellationToken);

        // 3. Group per voucher, take the net cash movement and roll the
        //    non-cash lines into the matching bucket.
        var inflowByGroup = new Dictionary<string, decimal>();
        var outflowByGroup = new Dictionary<string, decimal>();

        // Each voucher is classified as a whole, so all its other lines go to one bucket: inflow
        // or outflow, never both.
        foreach (var group in voucherLines.GroupBy(l => l.VoucherId))
        {
            // A line's ledger is either cash/bank or not, so every line of the voucher lands in
            // exactly one of these two lists.
            var cashLines = group.Where(l => cashBankLedgerIds.Contains(l.LedgerId)).ToList();
            var otherLines = group.Where(l => !cashBankLedgerIds.Contains(l.LedgerId)).ToList();

            // Debits count positive, credits negative: a 500 Dr and a 200 Cr on two bank ledgers
            // give a net of 300, an inflow.
            var net = cashLines.Sum(l => l.Side == BalanceType.Debit ? l.Amount : -l.Amount);

            // No net cash movement, or nothing to attribute it to: skip.
            if (net == 0m || otherLines.Count == 0)
                continue;

            // Cash debited → money came in → inflow; else outflow.
            var bucket = net > 0m ? inflowByGroup : outflowByGroup;

            foreach (var line in otherLines)
            {
                // A line on the opposite side to the net cash movement adds its Amount and a line on
                // the same side subtracts it, so a voucher's lines sum to its net cash movement.
                var signed = line.Side == (net > 0m ? BalanceType.Credit : BalanceType.Debit) ? line.Amount : -line.Amount;
                bucket[line.GroupName] = bucket.GetValueOrDefault(line.GroupName) + signed;
            }
        }

        // Largest group first; groups with equal amounts keep no set order.
        var inflowLines = inflowByGroup
            .Select(kv => new CashFlowSummaryLineDto(kv.Key, kv.Value))
            .OrderByDescending(l => l.Amount)
            .ToList();

        var outflowLines = outflowByGroup
            .Select(kv => new CashFlowSummaryLineDto(kv.Key, kv.Value))
            .OrderByDescending(l => l.Amount)
            .ToList();

        // Each total is the sum of its listed group amounts, so it always equals the lines shown
        // beneath it.
        return new CashFlowSummaryDto(
            request.FromDate,
            request.ToDate,
            InflowLines: inflowLines,
            TotalInflow: inflowLines.Sum(l => l.Amount),
            OutflowLines: outflowLines,
            TotalOutflow: outflowLines.Sum(l => l.Amount));
    }
}
