/*
 * Builds an ageing report of pending bill balances for every ledger under an account group and all
 * its sub-groups, as of a chosen date. Handle settles the as-of date, expands the group tree,
 * collects the ledger ids and has BillOutstandingCalculator produce the pending lines. It then
 * nets signed amounts per ledger into four age buckets. Ledgers netting to zero are dropped, the
 * rest are sorted by size, and net debits and credits are totalled apart.
 */
using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Outstanding bills (reference-wise) pending under an account group, including all of
/// its sub-groups, aged per bucket.
/// </summary>
public class GetAccountGroupAgeingQueryHandler : IRequestHandler<GetAccountGroupAgeingQuery, AccountGroupAgeingDto>
{
    private readonly IApplicationDbContext _db;

    public GetAccountGroupAgeingQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// A line goes to the first bucket whose MaxDays is at or above its age, so 45 days skips 30
    /// and lands in "31-60 days"; int.MaxValue lets the last bucket take the rest.
    /// </summary>
    private static readonly (string Label, int MaxDays)[] Buckets = new[]
    {
        ("0-30 days", 30),
        ("31-60 days", 60),
        ("61-90 days", 90),
        ("90+ days", int.MaxValue)
    };

    public async Task<AccountGroupAgeingDto> Handle(GetAccountGroupAgeingQuery request, CancellationToken cancellationToken)
    {
        var latestPosted = await _db.Vouchers
            .AsNoTracking()
            .Where(v => v.CompanyId == request.CompanyId && v.Status == VoucherStatus.Posted)
            .MaxAsync(v => (DateOnly?)v.VoucherDate, cancellationToken);
        // An explicit date wins, then the company's latest posted voucher date, then today's
        // business date.
        var asOf = request.AsOfDate ?? latestPosted ?? BusinessClock.Today;

        var allGroups = await _db.AccountGroups
            .AsNoTracking()
            .Where(g => g.CompanyId == request.CompanyId)
            .Select(g => new { g.Id, g.Name, g.ParentGroupId })
            .ToListAsync(cancellationToken);

        var root = allGroups.FirstOrDefault(g => g.Id == request.RootAccountGroupId);
        // An unknown root gives an empty report with the bucket labels and zero totals rather than
        // an error.
        if (root == null)
            return new AccountGroupAgeingDto(asOf, request.RootAccountGroupId, "(unknown group)", Buckets.Select(b => b.Label).ToList(), Array.Empty<AccountGroupAgeingLineDto>(), 0, 0);

        // Passes repeat until one adds nothing, so a child listed before its parent is caught on a
        // later pass; Add returning false for known ids keeps a cycle from looping forever.
        var descendantGroupIds = new HashSet<Guid> { root.Id };
        bool added = true;
        while (added)
        {
            added = false;
            foreach (var g in allGroups)
                if (g.ParentGroupId != null && descendantGroupIds.Contains(g.ParentGroupId.Value) && descendantGroupIds.Add(g.Id))
                    added = true;
        }

        var ledgerIds = await _db.Ledgers
            .AsNoTracking()
            .Where(l => l.CompanyId == request.CompanyId && descendantGroupIds.Contains(l.AccountGroupId))
            .Select(l => l.Id)
            .ToListAsync(cancellationToken);

        var lines = await BillOutstandingCalculator.ComputeAsync(
            _db, request.CompanyId, asOf, ledgerIds, ledgerIds,
            cancellationToken, UnreferencedSettlementMethod.OnAccount);

        // per-ledger × bucket accumulation (debit positive, credit negative)
        var byLedger = new Dictionary<Guid, (string LedgerName, string GroupName, decimal[] Amounts)>();
        foreach (var line in lines)
        {
            // Age runs from the bill date, else the due date; e.g. as-of day 100 and bill day 35
            // give 65, bucket "61-90 days". A future date clamps to 0 and a missing date counts as
            // 0, so both fall in the first bucket.
            var due = line.BillDate ?? line.DueDate;
            var ageDays = due.HasValue ? Math.Max(0, asOf.DayNumber - due.Value.DayNumber) : 0;
            var idx = Array.FindIndex(Buckets, bucket => ageDays <= bucket.MaxDays);
            if (idx < 0) idx = Buckets.Length - 1;

            if (!byLedger.TryGetValue(line.LedgerId, out var entry))
                entry = (line.LedgerName, line.GroupName, new decimal[Buckets.Length]);
            entry.Amounts[idx] += line.PendingBalanceType == BalanceType.Debit ? line.PendingAmount : -line.PendingAmount;
            // The tuple is a copy, so a new entry must be written back; existing entries share the
            // same array.
            byLedger[line.LedgerId] = entry;
        }

        var groupLines = new List<AccountGroupAgeingLineDto>();
        decimal groupDebit = 0, groupCredit = 0;
        foreach (var (ledgerId, (ledgerName, groupName, amounts)) in byLedger)
        {
            var netSum = amounts.Sum();
            // A ledger is skipped when its buckets cancel out overall, even if single buckets are
            // non-zero.
            if (netSum == 0) continue;

            var bucketList = new List<AccountGroupAgeingBucketDto>();
            for (var i = 0; i < Buckets.Length; i++)
            {
                var net = amounts[i];
                bucketList.Add(new AccountGroupAgeingBucketDto(
                    Buckets[i].Label,
                    Math.Abs(net),
                    net >= 0 ? BalanceType.Debit : BalanceType.Credit));
            }

            groupLines.Add(new AccountGroupAgeingLineDto(
                ledgerId, ledgerName, groupName,
                Math.Abs(netSum),
                netSum >= 0 ? BalanceType.Debit : BalanceType.Credit,
                bucketList));

            // Debit and credit ledgers are totalled on separate sides, not offset.
            if (netSum >= 0) groupDebit += netSum; else groupCredit += -netSum;
        }

        // Ordering uses the magnitude only, mixing debit and credit ledgers.
        groupLines = groupLines.OrderByDescending(l => l.TotalAmount).ToList();
        return new AccountGroupAgeingDto(asOf, root.Id, root.Name, Buckets.Select(b => b.Label).ToList(), groupLines, groupDebit, groupCredit);
    }
}
