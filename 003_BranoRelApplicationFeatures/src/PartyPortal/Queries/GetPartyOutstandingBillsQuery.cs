using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.PartyPortal.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BranoRel.Shared.Exceptions;

#nullable enable
namespace BranoRel.Application.Features.PartyPortal.Queries;

public record GetPartyOutstandingBillsQuery(Guid? LedgerId = null)
    : IRequest<IReadOnlyList<PartyBillDto>>;

public class GetPartyOutstandingBillsQueryHandler(
    IApplicationDbContext db,
    ICurrentUserService currentUser)
    : IRequestHandler<GetPartyOutstandingBillsQuery, IReadOnlyList<PartyBillDto>>
{
    public async Task<IReadOnlyList<PartyBillDto>> Handle(
        GetPartyOutstandingBillsQuery request, CancellationToken cancellationToken)
    {
        var userId = currentUser.UserId
            ?? throw new UnauthorizedAccessException("No tenant context.");

        Guid ledgerId;
        if (request.LedgerId.HasValue)
        {
            ledgerId = request.LedgerId.Value;
            if (!await db.Users.AnyAsync(u => u.Id == userId && u.PartyLedgerId == ledgerId, cancellationToken))
                throw new NotFoundException(nameof(Ledger), ledgerId);
        }
        else
        {
            var user = await db.Users
                .FirstOrDefaultAsync(u => u.Id == userId, cancellationToken);
            ledgerId = user?.PartyLedgerId
                ?? throw new UnauthorizedAccessException("No party is bound to this account.");
        }

        var ledger = await db.Ledgers
            .FirstOrDefaultAsync(l => l.Id == ledgerId, cancellationToken);
        if (ledger is null || !ledger.IsActive)
            throw new NotFoundException(nameof(Ledger), ledgerId);

        var today = DateOnly.FromDateTime(DateTime.Today);

        // ── 1. References ──────────────────────────────────────────────────
        // Original bill values are always the NEGATION of OnAccount effects.
        // OnAccount is always signed-normalized to Dr (we enforce Amount>0 on entry),
        // so:
        //   DebitAmount  != 0 → envelope OnAccount Dr of X → Ledger Credit X → OnAccount Cr X
        //   CreditAmount != 0 → envelope OnAccount Cr of X → Ledger Debit  X → OnAccount Dr X
        // Original sale bill   (Dr ref)  →  Ledger Debit  +X
        // Original credit note (Cr ref)  →  Ledger Credit +X
        // Therefore original sign = -(OnAccount sign) for both balance types.
        // Bill allocations sit on the party's own ledger line, so their side is the line's side.
        var refs = await (
            from b in db.BillAllocations
            join l in db.VoucherLines on b.VoucherLineId equals l.Id
            join v in db.Vouchers on l.VoucherId equals v.Id
            where l.LedgerId == ledgerId
                && v.Status == VoucherStatus.Posted
                && b.RefType != BillRefType.OnAccount
                && b.BillReference != ""
                && b.Amount != 0
            select new
            {
                LineId        = l.Id,
                BillReference = b.BillReference,
                RefType       = b.RefType,
                Amount        = b.Amount,
                DueDate       = b.DueDate,
                Side          = l.Side,
                VoucherDate   = v.VoucherDate
            })
            .ToListAsync(cancellationToken);

        // ── 2. Net balance per bill reference ──────────────────────────────
        var pending = new List<(DateOnly? DueDate, string BillReference, decimal Balance, DateOnly? InvoiceDate)>();

        foreach (var g in refs.GroupBy(r => r.BillReference))
        {
            var origin = g.FirstOrDefault(r => r.RefType == BillRefType.NewReference);
            var billValue = g.Where(r => r.Side == BalanceType.Debit).Sum(r => r.Amount);
            var creditApplied = g
                .Where(r => r.RefType == BillRefType.AgainstReference || r.Side == BalanceType.Credit)
                .Sum(r => r.Amount);

            var balance = billValue - creditApplied;
            if (balance <= 0) continue;

            var dueDate = origin?.DueDate
                ?? g.OrderByDescending(r => r.VoucherDate).First().DueDate;

            pending.Add((dueDate, g.Key, balance, origin?.VoucherDate));
        }

        // ── 3. Lines allocated to a bill reference ─────────────────────────
        var allocatedLineIds = refs.Select(r => r.LineId).ToHashSet();

        // ── 4. Unallocated (on-account) lines ──────────────────────────────
        // On-account lines carry no bill reference; their net credit is
        // matched against the open Dr-side references in sequence.
        var ledgerLines = await (
            from l in db.VoucherLines
            join v in db.Vouchers on l.VoucherId equals v.Id
            where l.LedgerId == ledgerId
                && v.Status == VoucherStatus.Posted
                && l.Amount != 0
            select new
            {
                Id     = l.Id,
                Side   = l.Side,
                Amount = l.Amount
            })
            .ToListAsync(cancellationToken);

        var onAccountCredit = 0m;
        foreach (var line in ledgerLines.Where(x => !allocatedLineIds.Contains(x.Id)))
            onAccountCredit += line.Side == BalanceType.Credit ? line.Amount : -line.Amount;

        // ── 5. Build combined list, oldest due first ───────────────────────
        var bills = new List<PartyBillDto>();

        foreach (var (dueDate, billReference, balance, invoiceDate) in pending
            .OrderBy(d => d.DueDate ?? DateOnly.MinValue)
            .ThenBy(d => d.BillReference))
        {
            var applied = Math.Min(Math.Max(onAccountCredit, 0), balance);
            onAccountCredit -= applied;

            var remaining = balance - applied;
            if (remaining <= 0) continue;

            var isOverdue = dueDate.HasValue && dueDate.Value < today;

            bills.Add(new PartyBillDto(
                ledgerId,
                billReference,
                invoiceDate,
                dueDate,
                OriginalAmount: balance,
                PaidAmount: applied,
                PendingAmount: remaining,
                DaysOverdue: isOverdue ? today.DayNumber - dueDate!.Value.DayNumber : 0,
                IsOverdue: isOverdue,
                Side: BalanceType.Debit));
        }

        return bills
            .OrderByDescending(b => b.IsOverdue)
            .ThenByDescending(b => b.DaysOverdue)
            .ToList();
    }
}
