/*
 * Builds a statement for one company's ledger over a date range. It turns the ledger's opening
 * balance and its posted lines before FromDate into a signed opening balance, where positive means
 * debit. It then walks the in-range lines in order, keeping a running balance. Each line also gets
 * a counterpart ledger name taken from the voucher's other lines. When IncludeGrossProfit is set,
 * sales lines also get cost and gross profit from the stock costing calculation.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Features.Reports.Queries;

public class GetLedgerStatementQueryHandler : IRequestHandler<GetLedgerStatementQuery, LedgerStatementDto>
{
    private readonly IApplicationDbContext _db;

    public GetLedgerStatementQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<LedgerStatementDto> Handle(GetLedgerStatementQuery request, CancellationToken cancellationToken)
    {
        // The ledger must match the company as well as the id, so a ledger from another company is
        // reported as not found.
        var ledger = await _db.Ledgers.FirstOrDefaultAsync(
            l => l.Id == request.LedgerId && l.CompanyId == request.CompanyId,
            cancellationToken);

        if (ledger is null)
            throw new NotFoundException("Ledger", request.LedgerId);

        // Despite its name, this list holds both debit and credit lines dated strictly before
        // FromDate. It uses the same status and category filters as the in-range query, so the
        // opening and running balances count the same vouchers.
        var openingCredits = await _db.VoucherLines.AsNoTracking()
            .Join(_db.Vouchers, l => l.VoucherId, v => v.Id, (l, v) => new { l, v })
            .Where(x => x.v.CompanyId == request.CompanyId
                     && (int)x.v.Status == 4
                     && x.l.LedgerId == request.LedgerId
                     && x.v.VoucherDate < request.FromDate
                     && (int)x.v.VoucherType.Category != 24
                     && (int)x.v.VoucherType.Category != 25)
            .Select(x => new { x.l.Side, x.l.Amount })
            .ToListAsync(cancellationToken);

        // The ledger's own opening balance counts only on the side given by OpeningBalanceType.
        var openingDebit = ledger.OpeningBalanceType == Domain.Enums.BalanceType.Debit ? ledger.OpeningBalance : 0m;
        var openingDebitFromVouchers = openingCredits.Where(m => m.Side == Domain.Enums.BalanceType.Debit).Sum(m => m.Amount);
        var openingDebitTotal = openingDebit + openingDebitFromVouchers;

        var openingCreditFromLedger = ledger.OpeningBalanceType == Domain.Enums.BalanceType.Credit ? ledger.OpeningBalance : 0m;
        var openingCreditFromVouchers = openingCredits.Where(m => m.Side == Domain.Enums.BalanceType.Credit).Sum(m => m.Amount);
        var openingCreditTotal = openingCreditFromLedger + openingCreditFromVouchers;

        // Debits minus credits. Example: an opening balance of 1000 Debit, earlier debits of 200
        // and earlier credits of 500 give 1000 + 200 - 500 = 700, reported as 700 Debit.
        var openingSignedBalance = openingDebitTotal - openingCreditTotal;

        // Lines are sorted by date, then creation time, then voucher number, which fixes the
        // running-balance order for vouchers on the same day. A line's narration falls back to the
        // voucher's narration when it is null.
        var creditRows = await _db.VoucherLines.AsNoTracking()
            .Join(_db.Vouchers, l => l.VoucherId, v => v.Id, (l, v) => new { l, v })
            .Where(x => x.v.CompanyId == request.CompanyId
                     && (int)x.v.Status == 4
                     && x.l.LedgerId == request.LedgerId
                     && x.v.VoucherDate >= request.FromDate
                     && x.v.VoucherDate <= request.ToDate
                     && (int)x.v.VoucherType.Category != 24
                     && (int)x.v.VoucherType.Category != 25)
            .OrderBy(x => x.v.VoucherDate).ThenBy(x => x.v.CreatedAtUtc).ThenBy(x => x.v.VoucherNumber)
            .Select(x => new
            {
                x.v.Id,
                x.v.VoucherDate,
                x.v.VoucherNumber,
                VoucherTypeName = x.v.VoucherType.Name,
                Category = x.v.VoucherType.Category,
                Narration = x.l.Narration ?? x.v.Narration,
                x.l.Side,
                x.l.Amount,
            })
            .ToListAsync(cancellationToken);

        // These are the lines for other ledgers on in-range posted vouchers that also carry a line
        // for this ledger. They supply the counterpart name shown on each statement line.
        var debitCrossRows = await _db.VoucherLines.AsNoTracking()
            .Where(o => o.LedgerId != request.LedgerId
                     && _db.VoucherLines.Any(m => m.VoucherId == o.VoucherId && m.LedgerId == request.LedgerId))
            .Join(_db.Vouchers, o => o.VoucherId, v => v.Id, (o, v) => new { o, v })
            .Where(x => x.v.CompanyId == request.CompanyId
                     && (int)x.v.Status == 4
                     && x.v.VoucherDate >= request.FromDate
                     && x.v.VoucherDate <= request.ToDate)
            .Select(x => new
            {
                x.o.VoucherId,
                x.o.Side,
                x.o.Amount,
                Name = x.o.Ledger != null ? x.o.Ledger.Name : null,
            })
            .ToListAsync(cancellationToken);

        // Lines with a blank ledger name are dropped. For each voucher and side, the ledger with
        // the largest amount wins. Example: credits of 300 to A and 100 to B map (voucher, Credit)
        // to A.
        var debitByVoucher = debitCrossRows
            .Where(c => !string.IsNullOrWhiteSpace(c.Name))
            .GroupBy(c => (c.VoucherId, c.Side))
            .ToDictionary(g => g.Key, g => g.OrderByDescending(c => c.Amount).First().Name!);

        Dictionary<Guid, (decimal Sales, decimal Cogs)>? cogsByVoucher = null;
        if (request.IncludeGrossProfit)
        {
            // Only sales and delivery note vouchers among the in-range lines are costed.
            var salesVoucherIds = creditRows
                .Where(l => l.Category is VoucherCategory.Sales
                              or VoucherCategory.DeliveryNote)
                .Select(l => l.Id)
                .ToHashSet();

            // If there are no sales vouchers or no stock items, the costing step is skipped and
            // cogsByVoucher stays null, so every gross profit field stays null.
            if (salesVoucherIds.Count > 0)
            {
                var stockItemIds = await _db.VoucherItemLines.AsNoTracking()
                    .Where(il => salesVoucherIds.Contains(il.VoucherId))
                    .Select(il => il.StockItemId)
                    .Distinct()
                    .ToListAsync(cancellationToken);

                if (stockItemIds.Count > 0)
                {
                    // Costing runs up to ToDate for only the items on these vouchers. Its COGS
                    // events are then summed per voucher into sales value and cost.
                    var fifo = await StockCostingCalculator.ComputeAsync(_db, request.CompanyId, request.ToDate, cancellationToken, stockItemIds);

                    cogsByVoucher = fifo.Values
                        .SelectMany(f => f.CogsEvents)
                        .Where(e => salesVoucherIds.Contains(e.VoucherId))
                        .GroupBy(e => e.VoucherId)
                        .ToDictionary(
                            g => g.Key,
                            g => (Sales: g.Sum(e => e.SalesValue), Cogs: g.Sum(e => e.Cogs)));
                }
            }
        }

        var lines = new List<LedgerStatementLineDto>(creditRows.Count);
        var running = openingSignedBalance;

        foreach (var l in creditRows)
        {
            // Debits add to the running balance and credits subtract from it.
            var signed = l.Side == Domain.Enums.BalanceType.Debit ? l.Amount : -l.Amount;
            running += signed;

            decimal? cogs = null;
            decimal? gp = null;
            decimal? gpPct = null;
            if (cogsByVoucher is not null && cogsByVoucher.TryGetValue(l.Id, out var mainPair))
            {
                // Values are rounded to two places, away from zero. Example: sales of 1000 and
                // cost of 750 give cogs 750.00, gp 250.00 and gpPct 25.00. Zero sales give 0%
                // rather than a division by zero.
                cogs = Math.Round(mainPair.Cogs, 2, MidpointRounding.AwayFromZero);
                gp = Math.Round(mainPair.Sales - mainPair.Cogs, 2, MidpointRounding.AwayFromZero);
                gpPct = mainPair.Sales == 0
                    ? 0m
                    : Math.Round((mainPair.Sales - mainPair.Cogs) / mainPair.Sales * 100m, 2, MidpointRounding.AwayFromZero);
            }

            // The counterpart is looked up on the opposite side, so a debit line here shows the
            // largest credit made to another ledger on the same voucher.
            var oppositeSide = l.Side == Domain.Enums.BalanceType.Debit
                ? Domain.Enums.BalanceType.Credit
                : Domain.Enums.BalanceType.Debit;

            // The balance is reported as a magnitude plus a side. Example: a running balance of
            // 700 followed by a 900 credit becomes -200, shown as 200 Credit. A zero balance is
            // shown as Debit.
            lines.Add(new LedgerStatementLineDto(
                l.Id, l.VoucherDate, l.VoucherNumber, l.VoucherTypeName, l.Narration,
                l.Side == Domain.Enums.BalanceType.Debit ? l.Amount : 0m,
                l.Side == Domain.Enums.BalanceType.Credit ? l.Amount : 0m,
                Math.Abs(running),
                running >= 0m ? Domain.Enums.BalanceType.Debit : Domain.Enums.BalanceType.Credit,
                l.Category,
                cogs,
                gp,
                gpPct,
                debitByVoucher.TryGetValue((l.Id, oppositeSide), out var dn) ? dn : null));
        }

        // The closing balance is the running value after the last line. If there are no lines, it
        // equals the opening balance.
        return new LedgerStatementDto(
            ledger.Id,
            ledger.Name,
            request.FromDate,
            request.ToDate,
            Math.Abs(openingSignedBalance),
            openingSignedBalance >= 0m ? Domain.Enums.BalanceType.Debit : Domain.Enums.BalanceType.Credit,
            lines,
            Math.Abs(running),
            running >= 0m ? Domain.Enums.BalanceType.Debit : Domain.Enums.BalanceType.Credit);
    }
}
