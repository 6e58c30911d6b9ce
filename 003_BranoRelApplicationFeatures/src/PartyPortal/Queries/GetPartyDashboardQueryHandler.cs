/*
 * Builds a party's portal dashboard from its ledger. It checks the caller's link to the ledger,
 * computes the running balance from posted voucher lines, and ages bill-wise references into
 * overdue and upcoming buckets with payment-speed statistics. It also summarises twelve months of
 * billing and payment turnover. Everything is read without tracking and combined in memory into
 * one DTO together with company payment details.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.PartyPortal.Common;
using BranoRel.Application.Features.PartyPortal.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.PartyPortal.Queries;

// ───────────────────────────────────────────────────────────────────
//  QUERIES
// ───────────────────────────────────────────────────────────────────

public record GetPartyDashboardQuery(Guid? LedgerId = null) : IRequest<PartyDashboardDto>;

// ───────────────────────────────────────────────────────────────────
//  HANDLER
// ───────────────────────────────────────────────────────────────────

public partial class GetPartyDashboardQueryHandler : IRequestHandler<GetPartyDashboardQuery, PartyDashboardDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public GetPartyDashboardQueryHandler(
        IApplicationDbContext db,
        ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<PartyDashboardDto> Handle(GetPartyDashboardQuery request, CancellationToken ct)
    {
        // Every lookup below depends on an authenticated user, so an anonymous call fails before
        // any query runs.
        var userId = _currentUser.UserId ?? throw new UnauthorizedAccessException("Authentication required.");
        // An explicit LedgerId wins; otherwise the user's own PartyLedgerId is used, and a user
        // with neither gets an authorization error.
        var ledgerId = request.LedgerId
            ?? await _db.Users.AsNoTracking().Where(u => u.Id == userId).Select(u => u.PartyLedgerId).FirstOrDefaultAsync(ct)
            ?? throw new UnauthorizedAccessException("User is not linked to a party ledger account.");
        // An explicitly requested ledger must be the one linked to this user; any other id is
        // reported as not found.
        if (request.LedgerId.HasValue && !await _db.Users.AnyAsync(u => u.Id == userId && u.PartyLedgerId == ledgerId, ct))
            throw new NotFoundException(nameof(Ledger), ledgerId);

        var ledger = await _db.Ledgers.AsNoTracking().FirstOrDefaultAsync(l => l.Id == ledgerId, ct)
                     ?? throw new NotFoundException(nameof(Ledger), ledgerId);
        var company = await _db.Companies.AsNoTracking().FirstOrDefaultAsync(c => c.Id == ledger.CompanyId, ct)
                      ?? throw new NotFoundException(nameof(Company), ledger.CompanyId);
        var groups = await _db.AccountGroups.AsNoTracking().Where(g => g.CompanyId == ledger.CompanyId).ToListAsync(ct);
        // The party type comes from where the ledger's account group sits among the company's
        // groups, so all groups of the company are loaded first.
        var partyType = PartyTypeResolver.Resolve(ledger.AccountGroupId, groups);

        // Posted movements of the ledger; debit is positive.
        var lines = await _db.VoucherLines.AsNoTracking()
            .Join(_db.Vouchers, l => l.VoucherId, v => v.Id, (l, v) => new { l, v })
            .Where(x => x.v.CompanyId == ledger.CompanyId && x.v.Status == VoucherStatus.Posted && x.l.LedgerId == ledgerId)
            .Select(x => new { LineId = x.l.Id, x.v.Id, x.v.VoucherDate, x.l.Side, x.l.Amount })
            .ToListAsync(ct);
        // Opening balance and movements are netted with debit positive: an opening credit of 1000
        // plus a posted debit line of 1500 gives +500, shown later as 500 Debit.
        var signed = (ledger.OpeningBalanceType == BalanceType.Debit ? ledger.OpeningBalance : -ledger.OpeningBalance)
                     + lines.Sum(l => l.Side == BalanceType.Debit ? l.Amount : -l.Amount);

        // Bill-wise references on the ledger's lines: net per reference, due date from the new reference.
        var lineById = lines.ToDictionary(l => l.LineId);
        var lineIds = lineById.Keys.ToList();
        // Only allocations on this ledger's posted lines are fetched, so the lineById lookup
        // always finds the line, which supplies the side and voucher date.
        var allocations = (await _db.BillAllocations.AsNoTracking().Where(b => lineIds.Contains(b.VoucherLineId)).ToListAsync(ct))
            .Select(b => new { b, Line = lineById[b.VoucherLineId] }).ToList();
        // Ageing uses the server's local date.
        var today = DateOnly.FromDateTime(DateTime.Today);
        decimal overdue = 0m, dueIn7 = 0m, dueIn30 = 0m;
        int pendingBills = 0, settledBills = 0, onTime = 0, paymentDays = 0;
        // Allocations sharing a bill reference form one bill, whatever voucher they came from.
        foreach (var bill in allocations.GroupBy(a => a.b.BillReference))
        {
            // The NewReference allocation marks where the bill started and carries its due date; a
            // bill without one has neither.
            var origin = bill.FirstOrDefault(a => a.b.RefType == BillRefType.NewReference);
            // Net outstanding is debits minus credits, made absolute: a new reference of 1000
            // debit against a 400 credit payment leaves 600 pending.
            var net = Math.Abs(bill.Sum(a => a.Line.Side == BalanceType.Debit ? a.b.Amount : -a.b.Amount));
            var due = origin?.b.DueDate;
            if (net > 0m)
            {
                pendingBills++;
                // A pending bill with no due date is counted in pendingBills, but every nullable
                // comparison is false for it, so it lands in no bucket.
                if (due < today) overdue += net;
                else if (due <= today.AddDays(7)) dueIn7 += net;
                else if (due <= today.AddDays(30)) dueIn30 += net;
            }
            else if (origin != null)
            {
                // The settlement date is the latest voucher date among the bill's allocations.
                var paidOn = bill.Max(a => a.Line.VoucherDate);
                settledBills++;
                // Days to pay run from the originating voucher date to the settlement date;
                // settled bills without an origin add nothing here.
                paymentDays += paidOn.DayNumber - origin.Line.VoucherDate.DayNumber;
                // A bill without a due date counts as paid on time.
                if (due == null || paidOn <= due) onTime++;
            }
        }

        // Turnover is the party's billing side (debit for a customer, credit for a vendor); payments the other.
        var billingSide = partyType == PartyTypeResolver.Vendor ? BalanceType.Credit : BalanceType.Debit;
        // The window begins on the first day of the month eleven months back, covering the current
        // month and the eleven before it.
        var since = new DateOnly(today.Year, today.Month, 1).AddMonths(-11);
        var recent = lines.Where(l => l.VoucherDate >= since).ToList();
        var billed = recent.Where(l => l.Side == billingSide).ToList();
        // All twelve months are emitted, including months with no billing, which show zero amount
        // and count.
        var trends = Enumerable.Range(0, 12).Select(i => since.AddMonths(i)).Select(m =>
        {
            var inMonth = billed.Where(l => l.VoucherDate.Year == m.Year && l.VoucherDate.Month == m.Month).ToList();
            // The first label is a sortable key; the second is a display label that follows the
            // current culture. Count is distinct vouchers, not lines.
            return new MonthlyTurnoverDto(m.ToString("yyyy-MM"), m.ToString("MMM yyyy"), inMonth.Sum(l => l.Amount), inMonth.Select(l => l.Id).Distinct().Count());
        }).ToList();
        // Average payment days and the on-time percentage use integer division, which truncates;
        // with no settled bills they default to 0 days and 100 percent.
        var performance = new PartyPerformanceDto(
            billed.Sum(l => l.Amount), billed.Select(l => l.Id).Distinct().Count(),
            recent.Where(l => l.Side != billingSide).Sum(l => l.Amount),
            settledBills > 0 ? paymentDays / settledBills : 0,
            settledBills > 0 ? onTime * 100 / settledBills : 100,
            trends);

        // The balance is sent as a positive amount with a side, and a zero balance is reported as
        // Debit. Online payment is offered only when both gateway provider name and key id are
        // non-blank.
        return new PartyDashboardDto(
            ledger.Id, ledger.Name, ledger.PhoneNumber, ledger.Email, ledger.Gstin, ledger.Pan, ledger.Address,
            ledger.State, ledger.PinCode, ledger.CreditLimit, ledger.CreditPeriodDays, partyType,
            company.Id, company.Name, company.UpiId, company.UpiPayeeName,
            !string.IsNullOrWhiteSpace(company.PaymentGatewayProviderName) && !string.IsNullOrWhiteSpace(company.PaymentGatewayKeyId),
            Math.Abs(signed), signed >= 0 ? BalanceType.Debit : BalanceType.Credit,
            overdue, dueIn7, dueIn30, pendingBills, performance);
    }
}
