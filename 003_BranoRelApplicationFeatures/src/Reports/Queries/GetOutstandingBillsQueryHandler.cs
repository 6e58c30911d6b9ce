/*
 * Builds the outstanding bills report for one company. It picks an as-of date, then classifies
 * account groups as debtor or creditor by walking each group's parent chain and matching keywords
 * in the names, and collects the ledgers in those groups. BillOutstandingCalculator turns those
 * party ledgers into bill-wise pending lines. Separately, each ledger's balance is worked out as
 * its opening balance plus posted debits minus credits up to the as-of date. Each kept bill line
 * gets overdue days, that balance and the party phone, then is split into sorted debtor and
 * creditor lists with totals.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>Outstanding bills receivable / payable (dashboard / Bill Outstanding report), parity with VB OutstandingList / popOutstanding.</summary>
public class GetOutstandingBillsQueryHandler : IRequestHandler<GetOutstandingBillsQuery, OutstandingBillsDto>
{
    private readonly IApplicationDbContext _db;

    public GetOutstandingBillsQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<OutstandingBillsDto> Handle(GetOutstandingBillsQuery request, CancellationToken cancellationToken)
    {
        // Work out the cutoff up front: do not pull TB-wide outstanding before knowing As Of.
        var lastVoucherDate = await _db.Vouchers
            .AsNoTracking()
            .Where(v => v.CompanyId == request.CompanyId && v.Status == VoucherStatus.Posted)
            .MaxAsync(v => (DateOnly?)v.VoucherDate, cancellationToken);
        // Precedence is the request value, then the latest posted voucher date, then the business
        // clock; a company with no posted vouchers and no requested date falls back to today.
        var asOfDate = request.AsOfDate ?? lastVoucherDate ?? BusinessClock.Today;

        // VB outstanding popup only walks groups under debtors (Bill Type 1) or creditors (Bill Type 2).
        var groupMap = await _db.AccountGroups
            .AsNoTracking()
            .Where(g => g.CompanyId == request.CompanyId)
            .Select(g => new { g.Id, g.Name, g.ParentGroupId })
            .ToListAsync(cancellationToken);
        var groupsById = groupMap.ToDictionary(g => g.Id);
        // A group whose chain matches both keyword lists lands in both sets, and so will its
        // ledgers.
        var debtorGroupIds = groupMap.Where(g => IsDebtorGroup(g.Id)).Select(g => g.Id).ToHashSet();
        var creditorGroupIds = groupMap.Where(g => IsCreditorGroup(g.Id)).Select(g => g.Id).ToHashSet();

        // Checks the group's own name first, then each ancestor, after lowercasing and stripping
        // hyphens and spaces, so "Sundry Debtors" becomes "sundrydebtors" and matches. The visited
        // set ends the loop on a parent cycle, and a parent id missing from the map ends it with
        // false.
        bool IsDebtorGroup(Guid groupId)
        {
            Guid? current = groupId;
            var visited = new HashSet<Guid>();
            while (current.HasValue && visited.Add(current.Value))
            {
                if (!groupsById.TryGetValue(current.Value, out var group))
                    break;

                var name = group.Name.ToLowerInvariant().Replace("-", "").Replace(" ", "");
                if (name.Contains("debtor") || name.Contains("customer") || name.Contains("tradereceivable"))
                    return true;

                current = group.ParentGroupId;
            }

            return false;
        }

        // Same walk as IsDebtorGroup with supplier-side keywords; "Trade-Payables" normalises to
        // "tradepayables" and matches.
        bool IsCreditorGroup(Guid groupId)
        {
            Guid? current = groupId;
            var visited = new HashSet<Guid>();
            while (current.HasValue && visited.Add(current.Value))
            {
                if (!groupsById.TryGetValue(current.Value, out var group))
                    break;

                var name = group.Name.ToLowerInvariant().Replace("-", "").Replace(" ", "");
                if (name.Contains("creditor") || name.Contains("supplier") || name.Contains("vendor") || name.Contains("tradepayable"))
                    return true;

                current = group.ParentGroupId;
            }

            return false;
        }

        var partyLedgerIds = await _db.Ledgers
            .AsNoTracking()
            .Where(l =>
                l.CompanyId == request.CompanyId
                && (debtorGroupIds.Contains(l.AccountGroupId) || creditorGroupIds.Contains(l.AccountGroupId)))
            .Select(l => new { l.Id, l.AccountGroupId })
            .ToListAsync(cancellationToken);
        var debtorLedgerIds = partyLedgerIds.Where(l => debtorGroupIds.Contains(l.AccountGroupId)).Select(l => l.Id).ToHashSet();
        var creditorLedgerIds = partyLedgerIds.Where(l => creditorGroupIds.Contains(l.AccountGroupId)).Select(l => l.Id).ToHashSet();
        // Distinct keeps a ledger that sits in both sets only once.
        var partyIds = debtorLedgerIds.Concat(creditorLedgerIds).Distinct().ToList();

        var lines = await BillOutstandingCalculator.ComputeAsync(
            _db,
            request.CompanyId,
            asOfDate,
            partyIds,
            partyIds,
            cancellationToken,
            request.Method);

        // Needs no company filter because partyIds already came from this company's ledgers.
        var trialRows = await _db.Ledgers
            .AsNoTracking()
            .Where(l => partyIds.Contains(l.Id))
            .Select(l => new { l.Id, l.OpeningBalance, l.OpeningBalanceType })
            .ToListAsync(cancellationToken);
        // Sums every posted line from the start of history up to and including the as-of date,
        // with no lower date bound, so it adds on top of the opening balance.
        var lineRows = await _db.VoucherLines
            .AsNoTracking()
            .Join(_db.Vouchers.AsNoTracking(), line => line.VoucherId, v => v.Id, (line, v) => new { line, v })
            .Where(x => x.v.CompanyId == request.CompanyId
                        && x.v.Status == VoucherStatus.Posted
                        && x.v.VoucherDate <= asOfDate
                        && partyIds.Contains(x.line.LedgerId))
            .GroupBy(x => x.line.LedgerId, x => x.line)
            .Select(g => new
            {
                LedgerId = g.Key,
                DebitSum = g.Sum(l => l.Side == BalanceType.Debit ? l.Amount : 0),
                CreditSum = g.Sum(l => l.Side == BalanceType.Credit ? l.Amount : 0)
            })
            .ToListAsync(cancellationToken);
        var linesByLedger = lineRows.ToDictionary(x => x.LedgerId);
        var ledgerBalances = new Dictionary<Guid, (decimal Balance, BalanceType Type)>();
        foreach (var row in trialRows)
        {
            // Signed convention: debit positive, credit negative. Example: opening 1000 Credit,
            // debits 1500, credits 200 gives -1000 + 1300 = 300, stored as (300, Debit). A net of
            // exactly zero is stored as Debit.
            var netTb = row.OpeningBalanceType == BalanceType.Debit ? row.OpeningBalance : -row.OpeningBalance;
            if (linesByLedger.TryGetValue(row.Id, out var m))
                netTb += m.DebitSum - m.CreditSum;

            ledgerBalances[row.Id] = (Math.Abs(netTb), netTb >= 0 ? BalanceType.Debit : BalanceType.Credit);
        }

        var enriched = new List<OutstandingBillDto>();
        foreach (var line in lines)
        {
            // Debtor bills must be debit-pending, creditor bills credit-pending.
            var isDebtor = debtorLedgerIds.Contains(line.LedgerId);
            var isCreditor = creditorLedgerIds.Contains(line.LedgerId);
            // A ledger in both sets fails one of the two side checks below whatever its pending
            // side is, so its lines are always dropped.
            if (!isDebtor && !isCreditor) continue;
            if (isDebtor && line.PendingBalanceType != BalanceType.Debit) continue;
            if (isCreditor && line.PendingBalanceType != BalanceType.Credit) continue;

            // Advances with negative pending get no age. Otherwise the due date is used, falling
            // back to the bill date, and 30 is used when neither is set. Example: due 10 March
            // with as-of 25 March gives 15. A date on or after the as-of date leaves null, not 0.
            int? overdueDays = null;
            if (line.RefType == BillRefType.Advance && line.PendingAmount < 0)
                overdueDays = null;
            else if (line.DueDate.HasValue)
            {
                if (line.DueDate.Value < asOfDate)
                    overdueDays = asOfDate.DayNumber - line.DueDate.Value.DayNumber;
            }
            else if (line.BillDate.HasValue)
            {
                if (line.BillDate.Value < asOfDate)
                    overdueDays = asOfDate.DayNumber - line.BillDate.Value.DayNumber;
            }
            else
                overdueDays = 30;

            // A ledger with no balance row leaves tb as the default tuple, so the bill shows a
            // zero balance.
            ledgerBalances.TryGetValue(line.LedgerId, out var tb);

            enriched.Add(new OutstandingBillDto(
                line.LedgerId,
                line.LedgerName,
                line.BillReference,
                line.RefType,
                line.DueDate,
                overdueDays,
                line.OriginalAmount,
                line.PaidAmount,
                line.PendingAmount,
                line.PendingBalanceType,
                line.GroupName,
                line.BillDate,
                tb.Balance,
                tb.Type,
                line.InvoiceNumber));
        }

        // VB Show_OutStanding / Show_Outstanding: StartCon = "LEDGER_MASTER.PHONE_NO <> NULL" — party phone on each bill line.
        var partyIdsForPhone = enriched.Select(r => r.LedgerId).Distinct().ToList();
        var phones = await _db.Ledgers
            .AsNoTracking()
            .Where(l => l.CompanyId == request.CompanyId
                && partyIdsForPhone.Contains(l.Id)
                && l.PhoneNumber != null
                && l.PhoneNumber != "")
            .Select(l => new { l.Id, l.PhoneNumber })
            .ToDictionaryAsync(l => l.Id, l => l.PhoneNumber, cancellationToken);
        // Records are replaced through with-copies; bills whose ledger has no non-empty phone keep
        // their PartyPhone as it was.
        if (phones.Count > 0)
            enriched = enriched.Select(r => phones.TryGetValue(r.LedgerId, out var ph) ? r with { PartyPhone = ph } : r).ToList();

        // Repeats the side filter from the loop, so each list holds only bills that passed it,
        // with the largest pending amount first.
        var debtorsBills = enriched
            .Where(r => debtorLedgerIds.Contains(r.LedgerId) && r.PendingBalanceType == BalanceType.Debit)
            .OrderByDescending(r => r.PendingAmount)
            .ToList();
        var creditorsBills = enriched
            .Where(r => creditorLedgerIds.Contains(r.LedgerId) && r.PendingBalanceType == BalanceType.Credit)
            .OrderByDescending(r => r.PendingAmount)
            .ToList();

        // Each total sums the pending amounts of its own list and is 0 when the list is empty.
        return new OutstandingBillsDto(
            asOfDate,
            debtorsBills,
            debtorsBills.Sum(r => r.PendingAmount),
            creditorsBills,
            creditorsBills.Sum(r => r.PendingAmount));
    }
}
