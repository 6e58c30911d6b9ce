/*
 * Builds an account statement for the ledger linked to the signed-in user. It resolves the user,
 * then that user's ledger, then the date window. Posted voucher lines dated before the window are
 * added to the ledger's own opening balance to give the statement's opening figure. Posted lines
 * inside the window are then walked in date and voucher-number order, carrying a running balance.
 * Balances stay as one signed decimal, with debit positive and credit negative, and are split into
 * an amount and a side only when written to the DTOs.
 */
using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.PartyPortal.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.PartyPortal.Queries;

public class GetPartyStatementQueryHandler : IRequestHandler<GetPartyStatementQuery, PartyStatementDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public GetPartyStatementQueryHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<PartyStatementDto> Handle(GetPartyStatementQuery request, CancellationToken cancellationToken)
    {
        // Anonymous callers are rejected before any query runs, and a user id with no matching
        // user row raises NotFoundException.
        var userId = _currentUser.UserId ?? throw new UnauthorizedAccessException("Authentication required.");

        var user = await _db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == userId, cancellationToken)
                   ?? throw new NotFoundException(nameof(Domain.Entities.Identity.ApplicationUser), userId);

        // A user with no linked ledger is refused as unauthorized rather than reported as not
        // found.
        var ledgerId = user.PartyLedgerId
                       ?? throw new UnauthorizedAccessException("User is not linked to a party ledger account.");

        var ledger = await _db.Ledgers.AsNoTracking().FirstOrDefaultAsync(l => l.Id == ledgerId, cancellationToken)
                     ?? throw new NotFoundException(nameof(Ledger), ledgerId);

        // A missing ToDate falls back to the business clock's today, and a missing FromDate to
        // three months before the resolved toDate.
        var toDate   = request.ToDate   ?? BusinessClock.Today;
        var fromDate = request.FromDate ?? toDate.AddMonths(-3);

        // Opening balance from the ledger's opening balance and all vouchers before fromDate
        var priorLines = await _db.VoucherLines
            .AsNoTracking()
            .Join(_db.Vouchers, l => l.VoucherId, v => v.Id, (l, v) => new { l, v })
            .Where(x => x.v.CompanyId == ledger.CompanyId
                     && x.v.Status == VoucherStatus.Posted
                     && x.l.LedgerId == ledgerId
                     && x.v.VoucherDate < fromDate)
            .Select(x => new { x.l.Side, x.l.Amount })
            .ToListAsync(cancellationToken);

        var priorDebit  = priorLines.Where(m => m.Side == BalanceType.Debit).Sum(m => m.Amount);
        var priorCredit = priorLines.Where(m => m.Side == BalanceType.Credit).Sum(m => m.Amount);

        // Debit-side opening balance and prior debits add, while credit-side opening balance and
        // prior credits subtract; for example, a credit opening of 500 with prior debits 200 and
        // prior credits 100 gives 200 - 600 = -400, reported as 400 Credit.
        var openingSigned = (ledger.OpeningBalanceType == BalanceType.Debit ? ledger.OpeningBalance : 0m) + priorDebit
                          - ((ledger.OpeningBalanceType == BalanceType.Credit ? ledger.OpeningBalance : 0m) + priorCredit);

        // A zero balance is reported on the Debit side.
        var openingSide   = openingSigned >= 0 ? BalanceType.Debit : BalanceType.Credit;
        var openingAmount = Math.Abs(openingSigned);

        // Transaction lines within the date window
        var lines = await _db.VoucherLines
            .AsNoTracking()
            .Join(_db.Vouchers, l => l.VoucherId, v => v.Id, (l, v) => new { l, v })
            .Where(x => x.v.CompanyId == ledger.CompanyId
                     && x.v.Status == VoucherStatus.Posted
                     && x.l.LedgerId == ledgerId
                     && x.v.VoucherDate >= fromDate
                     && x.v.VoucherDate <= toDate)
            .OrderBy(x => x.v.VoucherDate).ThenBy(x => x.v.VoucherNumber)
            .Select(x => new
            {
                x.v.Id,
                x.v.VoucherDate,
                x.v.VoucherNumber,
                VoucherTypeName = x.v.VoucherType.Name,
                Narration       = x.l.Narration ?? x.v.Narration,
                x.l.Side,
                x.l.Amount
            })
            .ToListAsync(cancellationToken);

        var lineDtos = new List<PartyStatementLineDto>(lines.Count);
        // Starting from the signed opening makes each line's balance include all earlier activity,
        // while the debit and credit totals cover only the window.
        var runningSigned = openingSigned;
        decimal totalDebit = 0m, totalCredit = 0m;

        foreach (var row in lines)
        {
            // Any side other than Debit is treated as a credit.
            if (row.Side == BalanceType.Debit)
            {
                runningSigned += row.Amount;
                totalDebit    += row.Amount;
            }
            else
            {
                runningSigned -= row.Amount;
                totalCredit   += row.Amount;
            }

            // For example, an opening of -400 followed by a debit of 600 gives a line balance of
            // 200 Debit.
            var runningSide = runningSigned >= 0 ? BalanceType.Debit : BalanceType.Credit;
            lineDtos.Add(new PartyStatementLineDto(
                row.Id, row.VoucherDate, row.VoucherNumber, row.VoucherTypeName,
                row.Narration, row.Side, row.Amount, Math.Abs(runningSigned), runningSide));
        }

        // With no lines in the window, the closing balance equals the opening balance.
        var closingSigned = runningSigned;
        var closingSide   = closingSigned >= 0 ? BalanceType.Debit : BalanceType.Credit;
        var closingAmount = Math.Abs(closingSigned);

        return new PartyStatementDto(
            ledger.Id, ledger.Name, fromDate, toDate,
            openingAmount, openingSide, totalDebit, totalCredit,
            closingAmount, closingSide, lineDtos);
    }
}
