using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.HqDashboard;

/// <summary>
/// Receipt-web OWNER: outstanding balances per ledger across branches, in the
/// branch selected (a point-in-time trial balance). Who owes / is owed to us, or
/// how much cash and bank each branch holds — surfaced per branch column.
/// </summary>
public sealed class GetOwnerBalancesQueryHandler : IRequestHandler<GetOwnerBalancesQuery, OwnerBalancesDto>
{
    private readonly IApplicationDbContext _db;
    private readonly BranoRel.Application.Common.Interfaces.ICurrentUserService? _user;

    public GetOwnerBalancesQueryHandler(IApplicationDbContext db, BranoRel.Application.Common.Interfaces.ICurrentUserService? user = null)
    { _db = db; _user = user; }

    public async Task<OwnerBalancesDto> Handle(GetOwnerBalancesQuery request, CancellationToken ct)
    {
        // Any unrecognised or missing kind falls back to receivables.
        var kind = request.Kind?.Trim().ToLowerInvariant() switch
        {
            "payables" => OwnerLedgerClass.Payable,
            "cash"     => OwnerLedgerClass.Cash,
            "bank"     => OwnerLedgerClass.Bank,
            _          => OwnerLedgerClass.Receivable,
        };
        // "as on" date = the request's date; without one, today in India (IST, UTC+5:30).
        var today = request.AsOf ?? GetBranchSalesPulseQueryHandler.IndiaToday();

        // ── Branch columns ──────────────────────────────────────────────────────
        // Only active branches get a column. Headquarters first.
        var branches = await _db.Branches.AsNoTracking()
            .Where(b => b.CompanyId == request.CompanyId && b.IsActive)
            .OrderByDescending(b => b.IsHeadquarters).ThenBy(b => b.BranchCode)
            .Select(b => new BranchColumnDto(b.Id, b.BranchCode, b.BranchName, b.IsHeadquarters))
            .ToListAsync(ct);
        // Taken before scoping, so branchless amounts still map to HQ even when the user cannot
        // see HQ. They are then dropped, because HQ has no column.
        var hqId = branches.FirstOrDefault(b => b.IsHeadquarters)?.BranchId;
        var companyHasBranches = branches.Count > 0;

        // An admin sees everything; a branch user is confined to what they
        // may see. The picker can also NARROW the view to one or more branches —
        // applied after scoping, so it can only narrow, never widen beyond access.
        if (_user is not null)
        {
            var allowed = await BranoRel.Application.Features.BranchSync.Policy.BranchScope
                .AllowedAsync(_db, _user, request.CompanyId, ct);
            // A null allowed set means no restriction.
            if (allowed is not null)
                branches = branches.Where(b => allowed.Contains(b.BranchId)).ToList();
        }
        var chosen = request.BranchIds;
        // A null or empty picker means all branches already allowed.
        if (chosen is { Count: > 0 })
            branches = branches.Where(b => chosen.Contains(b.BranchId)).ToList();
        // Column index matches the order of the branches list returned to the caller, so
        // ByBranch[i] lines up with branches[i].
        var col = branches.Select((b, i) => (b.BranchId, i)).ToDictionary(x => x.BranchId, x => x.i);
        // True only for a company with no active branch. A branch user or picker that filters
        // every column away still leaves the company with branches, so the result is empty rather than unsplit.
        var noBranches = !companyHasBranches;

        // ── Ledgers: classified by their group's nature ─────────────────────────
        var groups = await _db.AccountGroups.IgnoreQueryFilters().AsNoTracking()
            .Where(g => g.CompanyId == request.CompanyId).ToListAsync(ct);
        var ledgers = await _db.Ledgers.IgnoreQueryFilters().AsNoTracking()
            .Where(l => l.CompanyId == request.CompanyId)
            .Select(l => new { l.Id, l.AccountGroupId, l.Name, l.OpeningBalance, l.OpeningBalanceType })
            .ToListAsync(ct);
        // A ledger's class comes from its group's nature. Any ledger not classified as the
        // requested kind is ignored.
        var classified = OwnerLedgerClassifier.Classify(groups, ledgers.Select(l => (l.Id, l.AccountGroupId, l.Name)));
        var wanted = classified.Where(kv => kv.Value == kind).Select(kv => kv.Key).ToHashSet();

        // Payables read credit-positive; everything else debit-positive.
        var sign = kind == OwnerLedgerClass.Payable ? -1m : 1m;

        // ledger → per-branch signed net, last voucher date
        // Running balance per ledger column. "Net" carries the owner's sign
        // (debit − credit, negated for payables) so the totals read as
        // outstanding from the owner's side.
        var rows = new Dictionary<Guid, (decimal[] By, decimal Net, DateOnly? Last)>();
        void Add(Guid? branch, Guid ledgerId, decimal net, DateOnly? last)
        {
            // A voucher or opening with no branch is attributed to headquarters. Example: if HQ is
            // filtered out by scope or picker, those amounts vanish from the view entirely.
            var b = branch ?? hqId;
            // When no branch at all exists, every row is still kept and counted in Net, but no
            // per-branch cell is written. Otherwise a line whose branch (or HQ fallback) has no
            // column is dropped, so it leaves both the cells and Net.
            if (!noBranches && (b is null || !col.ContainsKey(b.Value))) return;
            // Tuples are copied by value, so the updated row is written back below. The array,
            // though, is shared and is modified in place.
            if (!rows.TryGetValue(ledgerId, out var r)) r = (new decimal[branches.Count], 0m, null);
            // The null-forgiving on b is sound: the guard above returned whenever b was null while
            // branches existed.
            if (!noBranches) r.By[col[b!.Value]] += sign * net;
            r.Net += sign * net;
            if (last is { } d && (r.Last is null || d > r.Last)) r.Last = d;
            rows[ledgerId] = r;
        }

        // Seed ledger OPENING balances.
        // Attributed to HQ: openings are not split per branch.
        foreach (var l in ledgers.Where(l => wanted.Contains(l.Id) && l.OpeningBalance != 0m))
            Add(null, l.Id, l.OpeningBalanceType == BalanceType.Debit ? l.OpeningBalance : -l.OpeningBalance, null);

        // With no ledger of the requested kind, the database is not queried at all.
        var txRows = wanted.Count == 0 ? new() : await _db.VoucherLines.AsNoTracking()
            .Join(_db.Vouchers.AsNoTracking(), line => line.VoucherId, v => v.Id, (line, v) => new { v, line })
            // Only confirmed vouchers up to the as-on date count; cancelled or
            // draft ones never settled anything.
            .Where(x => x.v.CompanyId == request.CompanyId &&
                        x.v.Status == BranoRel.Domain.Enums.VoucherStatus.Posted &&
                        x.v.VoucherDate <= today &&
                        wanted.Contains(x.line.LedgerId))
            .Select(x => new { x.v.BranchId, x.line.LedgerId, x.line.Side, x.line.Amount, x.v.VoucherDate })
            .GroupBy(x => new { x.BranchId, x.LedgerId })
            .Select(g => new
            {
                g.Key.BranchId, g.Key.LedgerId,
                Net  = g.Sum(x => x.Side == BalanceType.Debit ? x.Amount : -x.Amount),
                Last = g.Max(x => x.VoucherDate),
            })
            .ToListAsync(ct);
        // Each group row is one branch and ledger pair, so a ledger gathers one Add per branch it
        // was posted in.
        foreach (var t in txRows) Add(t.BranchId, t.LedgerId, t.Net, t.Last);

        var byId = ledgers.ToDictionary(l => l.Id);
        var groupName = groups.ToDictionary(g => g.Id, g => g.Name);

        // A row is kept if either its total or any branch cell is nonzero at paise. Example: +500
        // in one branch and −500 in another gives a net of 0, yet the row still shows.
        var list = rows
            .Where(r => Math.Round(r.Value.Net, 2, MidpointRounding.AwayFromZero) != 0
                     || r.Value.By.Any(b => Math.Round(b, 2, MidpointRounding.AwayFromZero) != 0))
            .Select(r =>
            {
                var id   = r.Key;
                var name = byId[id].Name;
                var ag   = groupName.GetValueOrDefault(byId[id].AccountGroupId, "");
                // The balance is rounded once from the unrounded net. The sum of the rounded cells
                // can therefore differ from it by a paisa.
                var bal  = RoundMoney(r.Value.Net);
                return new OwnerBalanceRowDto(id, name, ag, bal, r.Value.By.Select(RoundMoney).ToList(), r.Value.Last);
            })
            // Largest first — the biggest owed/holding line at the top.
            .OrderByDescending(r => r.Balance).ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Footer totals, rounded like the rows so the columns agree to the paise.
        var colTotals = Enumerable.Range(0, branches.Count)
            .Select(i => RoundMoney(list.Sum(r => r.ByBranch[i]))).ToList();

        // The grand total sums the rounded balances, not the column totals. The two can therefore
        // disagree slightly.
        return new OwnerBalancesDto(
            kind switch { OwnerLedgerClass.Payable => "Payables", OwnerLedgerClass.Cash => "Cash", OwnerLedgerClass.Bank => "Bank", _ => "Receivables" },
            today, branches, list, RoundMoney(list.Sum(r => r.Balance)), colTotals);
    }

    // Money is shown at 2 decimals, midpoints rounded away from zero.
    internal static decimal RoundMoney(decimal v) =>
        Math.Round(v, 2, MidpointRounding.AwayFromZero);
}
