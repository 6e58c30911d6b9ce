/*
 * Lists a ledger's unsettled bills as of a date. Voucher lines with bill allocations are grouped
 * by trimmed reference, ignoring case, and netted into explicit bills. All other lines of the
 * ledger, plus the opening balance, are matched oldest first against open items of the opposite
 * side. Items left open go through AddBill, which merges an item into an explicit bill whose
 * reference equals its voucher number or else emits it. Explicit bills with a non-zero net come
 * next, and the list is sorted by bill date and then reference. Explicit bills must be built
 * before AddBill runs, and their line ids must be collected before the second query.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Ledgers.Dtos;
using Microsoft.EntityFrameworkCore;
using BranoRel.Domain.Enums;
using MediatR;

namespace BranoRel.Application.Features.Ledgers.Queries;

public class GetLedgerPendingBillsQueryHandler : IRequestHandler<GetLedgerPendingBillsQuery, IReadOnlyList<LedgerPendingBillDto>>
{
    private readonly IApplicationDbContext _db;

    public GetLedgerPendingBillsQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    // Lines tagged with a bill reference are netted per reference. All other
    // lines of the ledger (and its opening balance) are settled oldest first
    // against the open items of the opposite side.
    public async Task<IReadOnlyList<LedgerPendingBillDto>> Handle(GetLedgerPendingBillsQuery request, CancellationToken cancellationToken)
    {
        var ledger = await _db.Ledgers
            .AsNoTracking()
            .FirstOrDefaultAsync(l => l.Id == request.LedgerId && l.CompanyId == request.CompanyId, cancellationToken);
        // An unknown ledger, or one that belongs to another company, returns an empty list rather
        // than an error.
        if (ledger is null)
            return [];

        // Overdue days are always counted from today's UTC date, even when AsOfDate lies in the
        // past; asOfDate only filters vouchers.
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        var asOfDate = request.AsOfDate ?? today;
        // Explicitly-referenced bills keyed by trimmed reference name.
        var explicitBills = new Dictionary<string, ExplicitPendingBill>(StringComparer.OrdinalIgnoreCase);
        var results = new List<LedgerPendingBillDto>();
        // Collects the ids of lines already counted in explicit bills so the unreferenced-line
        // query excludes them and no line is counted twice.
        var allocatedLineIds = new HashSet<Guid>();

        // Local function used by both the debit and credit loops; it writes into explicitBills and
        // results and reads today.
        void AddBill(
            DateOnly? date,
            string reference,
            decimal original,
            decimal remaining,
            string? narration,
            BalanceType billType,
            int creditDays)
        {
            var dueDate = date?.AddDays(creditDays);
            // An open item whose voucher number is also used as a bill reference
            // is merged into that explicit bill instead of being listed twice.
            if (explicitBills.TryGetValue(reference.Trim(), out var explicitBill) && !explicitBill.Merged)
            {
                explicitBill.Merged = true;
                explicitBill.Net += billType == BalanceType.Debit ? remaining : -remaining;
                explicitBill.RefType = BillRefType.NewReference;
                explicitBill.BillDate = date ?? explicitBill.BillDate;
                // An existing explicit due date wins, and the item's due date only fills a gap.
                // Original is replaced by the item's amount.
                explicitBill.DueDate = explicitBill.DueDate ?? dueDate;
                explicitBill.Original = original;
                explicitBill.VoucherNumber = reference;
                explicitBill.Narration = narration ?? explicitBill.Narration;
                return;
            }

            // A bill is overdue only when its due date is strictly before today; for example, due
            // on the 10th and checked on the 15th gives 5. Items without a date, such as the
            // opening balance, get no due date and are never overdue.
            int? overdueDays = dueDate is { } d && d < today ? today.DayNumber - d.DayNumber : null;
            results.Add(new LedgerPendingBillDto(
                BillReference: reference,
                RefType: BillRefType.NewReference,
                BillDate: date,
                DueDate: dueDate,
                OriginalAmount: Math.Round(original, 2, MidpointRounding.AwayFromZero),
                PendingAmount: Math.Round(remaining, 2, MidpointRounding.AwayFromZero),
                PendingBalanceType: billType,
                VoucherNumber: reference,
                Narration: narration,
                OverdueDays: overdueDays));
        }

        // Each allocation is joined to its line in this ledger and to a non-deleted voucher dated
        // on or before asOfDate; a line with several allocations yields one row per allocation.
        var billLines = await _db.BillAllocations
            .AsNoTracking()
            .Join(_db.VoucherLines.Where(l => l.LedgerId == request.LedgerId), b => b.VoucherLineId, l => l.Id,
                  (b, l) => new { l.Id, l.VoucherId, l.Side, b.BillReference, b.RefType, b.Amount, b.DueDate })
            .Join(_db.Vouchers.Where(v => !v.IsDeleted && v.VoucherDate <= asOfDate),
                  l => l.VoucherId,
                  v => v.Id,
                  (l, v) => new
                  {
                      l.Id,
                      l.Side,
                      l.BillReference,
                      l.RefType,
                      l.Amount,
                      l.DueDate,
                      VoucherDate = v.VoucherDate,
                      v.VoucherNumber,
                      v.Narration
                  })
            .ToListAsync(cancellationToken);

        foreach (var group in billLines.GroupBy(r => r.BillReference.Trim(), StringComparer.OrdinalIgnoreCase))
        {
            // A positive net is a debit balance; for example, a 500 debit new reference settled by
            // a 200 credit gives a net of 300 on the debit side.
            decimal net = group.Sum(r => r.Side == BalanceType.Debit ? r.Amount : -r.Amount);
            var newLines = group.Where(r => r.RefType == BillRefType.NewReference).ToList();
            // The line on the side of the remaining balance names the bill.
            var origin = group.FirstOrDefault(r => r.Side == (net > decimal.Zero ? BalanceType.Debit : BalanceType.Credit));
            explicitBills[group.Key] = new ExplicitPendingBill
            {
                Reference = group.Key,
                RefType = newLines.Count > 0 ? BillRefType.NewReference : group.First().RefType,
                BillDate = newLines.Count > 0 ? newLines.Min(r => (DateOnly?)r.VoucherDate) : origin?.VoucherDate,
                DueDate = group.Where(r => r.DueDate.HasValue).Select(r => r.DueDate).Min(d => d),
                Original = newLines.Count > 0 ? newLines.Sum(r => r.Amount) : Math.Abs(net),
                Net = net,
                VoucherNumber = origin?.VoucherNumber,
                Narration = origin?.Narration
            };
            allocatedLineIds.UnionWith(group.Select(r => r.Id));
        }

        // All voucher lines of this ledger that are not tagged with a bill
        // reference; they still move the balance and must be settled too.
        var unreferencedLines = await _db.VoucherLines
            .AsNoTracking()
            .Where(l => l.LedgerId == request.LedgerId && !allocatedLineIds.Contains(l.Id))
            .Join(_db.Vouchers.Where(v => !v.IsDeleted && v.VoucherDate <= asOfDate),
                  l => l.VoucherId,
                  v => v.Id,
                  (l, v) => new
                  {
                      l.Side,
                      l.Amount,
                      Date = v.VoucherDate,
                      v.VoucherNumber,
                      v.Narration
                  })
            .OrderBy(x => x.Date)
            .ThenBy(x => x.VoucherNumber)
            .ToListAsync(cancellationToken);

        // The creditor test only decides which side the opening balance lies on.
        var isCreditor = await IsCreditorLedgerAsync(request.CompanyId, ledger.AccountGroupId, cancellationToken);
        var creditDays = ledger.CreditPeriodDays ?? 0;

        var debitBills = new List<(DateOnly? Date, string Reference, decimal Original, decimal Remaining, string? Narration)>();
        var creditBills = new List<(DateOnly? Date, string Reference, decimal Original, decimal Remaining, string? Narration)>();

        if (ledger.OpeningBalance != 0)
        {
            var openingAmount = Math.Abs(ledger.OpeningBalance);
            // A positive opening balance is a debit for ordinary ledgers, and the sign is reversed
            // for creditor ledgers, so an opening balance of 1000 on a creditor becomes a credit
            // item.
            var openingIsDebit = isCreditor ? ledger.OpeningBalance < 0 : ledger.OpeningBalance > 0;
            (openingIsDebit ? debitBills : creditBills).Add((null, "Opening balance", openingAmount, openingAmount, null));
        }

        // Oldest-first settlement: each line first clears open items of the
        // opposite side; whatever is left stays open on its own side.
        foreach (var line in unreferencedLines)
        {
            // The bills are value tuples, so each is copied, reduced, and written back below;
            // without the write-back its Remaining would never change.
            var (open, opposite) = line.Side == BalanceType.Debit
                ? (debitBills, creditBills)
                : (creditBills, debitBills);
            var amount = line.Amount;
            // Example: with credit items of 800 and 300 and a 1000 debit line, the first item is
            // cleared, 200 comes off the second leaving 100, and nothing new is opened.
            for (var i = 0; i < opposite.Count && amount > 0; i++)
            {
                var bill = opposite[i];
                if (bill.Remaining <= 0)
                    continue;
                var applied = Math.Min(bill.Remaining, amount);
                bill.Remaining -= applied;
                opposite[i] = bill;
                amount -= applied;
            }
            if (amount > 0)
                open.Add((line.Date, line.VoucherNumber, line.Amount, amount, line.Narration));
        }

        // The 0.005 threshold drops residues that would round to 0.00.
        foreach (var w in debitBills.Where(w => w.Remaining > 0.005m))
            AddBill(w.Date, w.Reference, w.Original, w.Remaining, w.Narration, BalanceType.Debit, creditDays);
        foreach (var w in creditBills.Where(w => w.Remaining > 0.005m))
            AddBill(w.Date, w.Reference, w.Original, w.Remaining, w.Narration, BalanceType.Credit, creditDays);

        // Explicit bills are emitted only after all merges, so their nets include the merged open
        // items.
        foreach (var eb in explicitBills.Values)
        {
            if (Math.Abs(eb.Net) <= 0.005m)
                continue;
            int? overdueDays = eb.DueDate is { } due && due < today ? today.DayNumber - due.DayNumber : null;
            results.Add(new LedgerPendingBillDto(
                BillReference: eb.Reference,
                RefType: eb.RefType,
                BillDate: eb.BillDate,
                DueDate: eb.DueDate,
                OriginalAmount: Math.Round(eb.Original, 2, MidpointRounding.AwayFromZero),
                PendingAmount: Math.Round(Math.Abs(eb.Net), 2, MidpointRounding.AwayFromZero),
                PendingBalanceType: eb.Net > 0 ? BalanceType.Debit : BalanceType.Credit,
                VoucherNumber: eb.VoucherNumber,
                Narration: eb.Narration,
                OverdueDays: overdueDays));
        }

        // Items with no bill date, such as the opening balance, sort first through
        // DateOnly.MinValue.
        return results
            .OrderBy(b => b.BillDate ?? DateOnly.MinValue)
            .ThenBy(b => b.BillReference)
            .ToList();
    }

    /// <summary>
    /// A mutable class, so AddBill can change an entry in place through the dictionary.
    /// </summary>
    private sealed class ExplicitPendingBill
    {
        public string Reference { get; set; } = string.Empty;
        public BillRefType RefType { get; set; }
        public DateOnly? BillDate { get; set; }
        public DateOnly? DueDate { get; set; }
        public decimal Original { get; set; }
        public decimal Net { get; set; }
        public string? VoucherNumber { get; set; }
        public string? Narration { get; set; }
        public bool Merged { get; set; }
    }

    /// <summary>
    /// True when the ledger's group (walking up the parent chain) is named like a
    /// creditor group (Creditor / Supplier / Vendor / Payable); false when it is
    /// named like a debtor group. Otherwise the nearest group nature decides.
    /// </summary>
    private async Task<bool> IsCreditorLedgerAsync(Guid companyId, Guid groupId, CancellationToken ct)
    {
        var groups = await Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.ToDictionaryAsync(_db.AccountGroups
                .AsNoTracking()
                .Where(g => g.CompanyId == companyId)
                .Select(g => new { g.Id, g.Name, g.ParentGroupId, g.Nature }), g => g.Id, ct);
        var current = (Guid?)groupId;
        var seen = new HashSet<Guid>();
        GroupNature? nature = null;
        // The walk ends at a root, at a group id missing from the company, or on revisiting an id,
        // which guards against parent cycles.
        while (current is not null && seen.Add((Guid)current) && groups.TryGetValue((Guid)current, out var g))
        {
            // Lower-casing and removing hyphens and spaces lets names like "Sundry Creditors" or
            // "Accounts-Payable" match.
            var norm = g.Name.ToLowerInvariant()
                .Replace("-", "").Replace(" ", "");
            if (new[] { "creditor", "supplier", "vendor", "payable" }.Any(norm.Contains)) return true;
            if (new[] { "debtor", "customer", "receivable" }.Any(norm.Contains)) return false;
            // Keeps the nature of the nearest group, assigned only while still unset.
            nature ??= g.Nature;
            current = g.ParentGroupId;
        }
        // When no name matches, only a Liability nature counts as a creditor; any other nature, or
        // no group found, counts as a debtor.
        return nature == GroupNature.Liability;
    }
}
