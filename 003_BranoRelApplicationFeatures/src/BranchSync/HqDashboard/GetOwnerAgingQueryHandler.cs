using System.Linq.Expressions;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Policy;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.HqDashboard;

/// <summary>
/// Owner dashboard ageing: receivables (or payables) aged into day buckets, per ledger for a single branch or
/// per branch otherwise.
///
/// <para>Method: per (branch, ledger), net the signed stream into a balance, then peel that balance off the newest
/// entries on the ledger's normal side; each slice is bucketed by days outstanding. Whatever no entry explains (for
/// example an opening balance) ages beyond the last band.</para>
///
/// <para><paramref name="AsOf"/> omitted → <see cref="GetBranchSalesPulseQueryHandler.IndiaToday"/>.</para>
/// </summary>
public sealed class GetOwnerAgingQueryHandler : IRequestHandler<GetOwnerAgingQuery, OwnerAgingDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService? _user;

    public GetOwnerAgingQueryHandler(IApplicationDbContext db, ICurrentUserService? user = null)
    {
        _db = db;
        _user = user;
    }
    public async Task<OwnerAgingDto> Handle(GetOwnerAgingQuery request, CancellationToken ct)
    {
        // Receivable is the debit-normal class (customers owe us).
        var isPayables = string.Equals(request.Kind, "payables", StringComparison.OrdinalIgnoreCase);
        var cls = isPayables ? OwnerLedgerClass.Payable : OwnerLedgerClass.Receivable;
        var today = request.AsOf ?? GetBranchSalesPulseQueryHandler.IndiaToday();

        // Bucket edges in days; defaults to 30/60/90/120, at most eight.
        var edges = (request.BucketDays is { Count: > 0 } ? request.BucketDays : new List<int> { 30, 60, 90, 120 })
            .Where(d => d > 0).Distinct().OrderBy(d => d).Take(8).ToList();
        if (edges.Count == 0) edges = new List<int> { 30, 60, 90, 120 };
        var bands = new List<string>();
        // The label loop reads edges[0], so it assumes at least one positive edge remains after
        // filtering; there is always one more band than edges.
        for (var i = 0; i <= edges.Count; i++)
            bands.Add(i == 0 ? $"<{edges[0]} days"
                   : i == edges.Count ? $">{edges[^1]} days"
                   : $"{edges[i - 1] + 1}-{edges[i]} days");

        // Returns the first band whose edge is at or above the age, so an age equal to an edge
        // falls in the lower band. With 30/60/90/120: 30 goes to band 0, 31 to band 1, and 121 to
        // the last band.
        int Placement(int age)
        {
            var index = edges.FindIndex(e => age <= e);
            return index >= 0 ? index : edges.Count;
        }

        // Branch axis. HQ + active branches; HQ pinned to row 0.
        var branches = await _db.Branches.AsNoTracking()
            .Where(x => x.CompanyId == request.CompanyId && x.IsActive)
            .OrderByDescending(x => x.IsHeadquarters).ThenBy(x => x.BranchCode)
            .Select(x => new { x.Id, x.BranchCode, x.BranchName, x.IsHeadquarters }).ToListAsync(ct);

        // hqId is read before the permission filter, so entries without a branch still map to HQ
        // even when HQ is later filtered out. Counts then drops them.
        var hqId = branches.FirstOrDefault(x => x.IsHeadquarters)?.Id;
        var companyHasBranches = branches.Count > 0;
        // Without a current user service no permission filter applies and every active branch is
        // kept.
        var allowed = _user is not null ? await BranchScope.AllowedAsync(_db, _user, request.CompanyId, ct) : null;
        if (allowed is not null) branches = branches.Where(x => allowed.Contains(x.Id)).ToList();

        // BranchIds also picks the rows; single-branch still works (a one-element list).
        var chosen = request.BranchIds;
        if (chosen is { Count: > 0 }) branches = branches.Where(x => chosen.Contains(x.Id)).ToList();

        // This filter runs after the permission and BranchIds filters, so a branch the user may
        // not see, or one outside BranchIds, yields an empty set.
        if (request.BranchId is { } one) branches = branches.Where(x => x.Id == one).ToList();
        var set = branches.Select(x => x.Id).ToHashSet();

        // No branches at all and no HQ: everything is gathered under a single company row.
        var noBranches = !companyHasBranches && hqId is null && request.BranchId is null;

        // Entries without a branch belong to HQ.
        Guid B(Guid? bid) => noBranches ? Guid.Empty : bid ?? hqId ?? Guid.Empty;
        bool Counts(Guid? bid) => noBranches || set.Contains(B(bid));

        // Owner ledgers of the wanted class; OwnerLedgerClassifier resolves the group tree.
        var groups = await _db.AccountGroups.AsNoTracking().IgnoreQueryFilters()
            .Where(g => g.CompanyId == request.CompanyId)
            .ToListAsync(ct);
        var ledgers = await _db.Ledgers.AsNoTracking().IgnoreQueryFilters()
            .Where(l => l.CompanyId == request.CompanyId)
            .Select(l => new { l.Id, l.AccountGroupId, l.Name, l.OpeningBalance, l.OpeningBalanceType })
            .ToListAsync(ct);
        var map = OwnerLedgerClassifier.Classify(groups, ledgers.Select(l => (l.Id, l.AccountGroupId, l.Name)));

        var wanted = map.Where(kv => kv.Value == cls).Select(kv => kv.Key).ToList();
        var groupName = groups.ToDictionary(g => g.Id, g => g.Name);

        // Signed voucher-line totals per branch, ledger, date and side; cancelled vouchers and future dates stay out.
        var lines = wanted.Count == 0
            ? new List<(Guid? BranchId, Guid LedgerId, DateOnly VoucherDate, BalanceType Side, decimal Amount)>()
            : (await (
                from line in _db.VoucherLines.AsNoTracking()
                join v in _db.Vouchers.AsNoTracking() on line.VoucherId equals v.Id
                where v.CompanyId == request.CompanyId && v.Status != VoucherStatus.Cancelled
                   && v.VoucherDate <= today && wanted.Contains(line.LedgerId)
                group line by new { v.BranchId, line.LedgerId, v.VoucherDate, line.Side } into g
                select new { BranchId = g.Key.BranchId, g.Key.LedgerId, g.Key.VoucherDate, g.Key.Side, Amount = g.Sum(x => x.Amount) })
                .ToListAsync(ct))
                .Select(x => (x.BranchId, x.LedgerId, x.VoucherDate, x.Side, x.Amount)).ToList();

        // Receivable debit-normal, payable credit-normal.
        var normalSide = isPayables ? BalanceType.Credit : BalanceType.Debit;

        // OpeningBalance is an unsigned number + OpeningBalanceType. Openings carry no branch, so they sit with HQ
        // (or the company row); having no date, they age beyond the last band.
        var opening = new Dictionary<(Guid B, Guid L), decimal>();
        foreach (var l in ledgers.Where(x => map[x.Id] == cls && x.OpeningBalance != 0))
        {
            // Openings carry no branch and are keyed to HQ, so they are skipped when HQ is
            // filtered out; the ledger then loses its opening in every branch row.
            if (!Counts(null)) continue;
            // Stored with the ledger's normal side as positive, matching the Dr minus Cr sign used
            // for the voucher stream.
            opening[(B(null), l.Id)] = l.OpeningBalanceType == normalSide ? l.OpeningBalance : -l.OpeningBalance;
        }

        var byLedger = new Dictionary<(Guid B, Guid L), List<(DateOnly D, decimal Dr, decimal Cr)>>();
        foreach (var x in lines)
        {
            if (!Counts(x.BranchId)) continue;
            var key = (B(x.BranchId), x.LedgerId);
            if (!byLedger.TryGetValue(key, out var stream)) byLedger[key] = stream = new();
            // Dr holds the ledger's normal side, Cr the opposite side.
            stream.Add(x.Side == normalSide
                ? (x.VoucherDate, x.Amount, 0m)
                : (x.VoucherDate, 0m, x.Amount));
        }

        // FIFO-age each residual amount.
        var result = new Dictionary<(Guid B, Guid L), (decimal[] Buckets, decimal Total, DateOnly? LastTx)>();
        foreach (var key in byLedger.Keys.Union(opening.Keys).Distinct())
        {
            var stream = byLedger.GetValueOrDefault(key) ?? new List<(DateOnly D, decimal Dr, decimal Cr)>();
            var bal = opening.GetValueOrDefault(key) + stream.Sum(e => e.Dr - e.Cr);
            // Balances that round to zero paisa are dropped, so a ledger with only a sub-paisa
            // balance produces no row and adds nothing to any total.
            if (Math.Round(bal, 2, MidpointRounding.AwayFromZero) == 0) continue;

            var b = new decimal[edges.Count + 1];
            var sign = bal > 0 ? 1m : -1m; // residual is on the ledger's normal side
            var ob2 = Math.Abs(bal);
            // Walking newest-first assigns the residual balance to the most recent normal-side
            // entries, so older entries are treated as settled first. Example: balance 150 from
            // debits of 100 (day 5) and 100 (day 40) ages 100 at 5 days and 50 at 40 days.
            foreach (var (d, dr, cr) in stream.OrderByDescending(e => e.D)) // peel newest entries off the balance
            {
                // When the balance has flipped to the opposite side, the opposite-side entries
                // explain it instead, and their slices are added as negative amounts.
                var amt = sign > 0 ? dr : cr;
                if (amt <= 0 || ob2 <= 0) continue;
                var peel = Math.Min(amt, ob2);
                b[Placement(today.DayNumber - d.DayNumber)] += sign * peel;
                ob2 -= peel;
            }
            // Anything left once all entries are used (openings, or a balance larger than the
            // entries on its side) lands in the last band.
            if (ob2 > 0) b[edges.Count] += sign * ob2; // unattributed remainder ages beyond the last band

            // The last transaction date counts entries on both sides, not only the ones that were
            // aged.
            result[key] = (b, bal, stream.Count > 0 ? stream.Max(e => e.D) : null);
        }

        List<OwnerAgingRowDto> rows;
        if (request.BranchId is not null)
        {
            // Single branch: one row per LEDGER (this branch's balance), not one per branch.
            var byId = ledgers.ToDictionary(l => l.Id);
            rows = result
                .Select(kv => new OwnerAgingRowDto(kv.Key.L, byId[kv.Key.L].Name,
                    groupName.GetValueOrDefault(byId[kv.Key.L].AccountGroupId), kv.Value.Item1.Select(RoundMoney).ToList(),
                    RoundMoney(kv.Value.Item2), kv.Value.Item3))
                .OrderByDescending(r => r.Total).ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        else
        {
            // One row per branch; with no branches at all, a single company row.
            var targetList = noBranches
                ? new[] { new { Id = Guid.Empty, BranchCode = "", BranchName = "Company", IsHeadquarters = true } }.ToList()
                : branches;
            // Branches with no balances still get a row, with zero buckets.
            rows = targetList
                .Select(br =>
                {
                    // Totals per branch add up the raw bucket values first and round only once, so
                    // the rounding difference stays small.
                    var mine = result.Where(kv => kv.Key.B == br.Id).ToList();
                    return new OwnerAgingRowDto(br.Id, br.BranchName, br.BranchCode,
                        Enumerable.Range(0, edges.Count + 1).Select(i => RoundMoney(mine.Sum(m => m.Value.Buckets[i]))).ToList(),
                        RoundMoney(mine.Sum(m => m.Value.Total)), mine.Count > 0 ? mine.Max(m => m.Value.LastTx) : null);
                })
                .ToList();
        }

        // Column totals are summed from the rounded rows and rounded again.
        var gridTotals = Enumerable.Range(0, edges.Count + 1).Select(i => RoundMoney(rows.Sum(r => r.Buckets[i]))).ToList();
        return new OwnerAgingDto(isPayables ? "Payables" : "Receivables", today, bands, rows, gridTotals,
            RoundMoney(rows.Sum(r => r.Total)), request.BranchId);
    }

    /// <summary>
    /// Paisa-scale a computed money total (round half away from zero).
    /// </summary>
    internal static decimal RoundMoney(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
}
