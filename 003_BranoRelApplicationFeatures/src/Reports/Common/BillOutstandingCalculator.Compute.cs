/*
 * Works out pending bills per ledger by replaying posted voucher lines and their bill allocations
 * up to a date. Allocations build bills keyed by reference, ignoring case. Money that names no
 * bill is queued per ledger and, for on-account parties, is either matched oldest-first against
 * opposite bills or pooled into one on-account bill. Ledgers with no allocation at all get a
 * single net-balance row instead. Amounts stay signed throughout, debit positive and credit
 * negative, and become unsigned with a side only when a row is built.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Common;

public static partial class BillOutstandingCalculator
{
    /// <summary>
    /// Amounts of 0.005 or less in absolute value count as zero, so rounding residue never produces
    /// a row, a queued entry or an on-account bill.
    /// </summary>
    private const decimal Tolerance = 0.005m;

    /// <summary>Orders, quotations and memoranda post nothing to the books.</summary>
    private static readonly VoucherCategory[] NonPostingCategories =
    [
        VoucherCategory.SalesOrder, VoucherCategory.PurchaseOrder,
        VoucherCategory.Quotation, VoucherCategory.Memorandum,
    ];

    /// <summary>
    /// Pending bills per ledger as of <paramref name="asOfDate"/>, from posted vouchers only.
    /// New references and advances open a bill, against-references settle it by name. Money
    /// that names no bill (on-account allocations, the unallocated part of a line, the opening
    /// balance) counts only for ledgers in <paramref name="onAccountPartyIds"/>: by
    /// <see cref="UnreferencedSettlementMethod.Fifo"/> it settles the oldest opposite bills first,
    /// otherwise it stays on account; what is left shows under <see cref="OnAccountReference"/>.
    /// A ledger of <paramref name="onAccountPartyIds"/> with no bill allocations at all gives one
    /// fallback row with its net balance. A null <paramref name="includePartyIds"/> means every
    /// ledger; <paramref name="excludeVoucherId"/> leaves one voucher out.
    /// </summary>
    public static async Task<List<BillOutstandingLine>> ComputeAsync(
        IApplicationDbContext db,
        Guid companyId,
        DateOnly asOfDate,
        IReadOnlyCollection<Guid>? includePartyIds,
        IReadOnlyCollection<Guid>? onAccountPartyIds,
        CancellationToken ct,
        UnreferencedSettlementMethod method = UnreferencedSettlementMethod.Fifo,
        Guid? excludeVoucherId = null)
    {
        // A null list becomes an empty set. No ledger then gets on-account handling, and the
        // unreferenced money of bill-wise ledgers is dropped.
        var onAccount = onAccountPartyIds?.ToHashSet() ?? [];

        // This is still an unexecuted query. Both the lines and the allocations below are read
        // through it, so they see exactly the same vouchers.
        var scoped = db.VoucherLines.AsNoTracking()
            .Join(db.Vouchers.AsNoTracking(), l => l.VoucherId, v => v.Id, (l, v) => new { Line = l, Voucher = v })
            .Where(x => x.Voucher.CompanyId == companyId
                        && x.Voucher.Status == VoucherStatus.Posted
                        && x.Voucher.VoucherDate <= asOfDate
                        && !NonPostingCategories.Contains(x.Voucher.VoucherType.Category));
        if (excludeVoucherId is { } excluded)
            scoped = scoped.Where(x => x.Voucher.Id != excluded);
        if (includePartyIds is not null)
        {
            var include = includePartyIds.ToList();
            scoped = scoped.Where(x => include.Contains(x.Line.LedgerId));
        }

        var lines = await scoped
            .Select(x => new
            {
                x.Line.Id, x.Line.LedgerId, x.Line.Side, x.Line.Amount,
                x.Voucher.VoucherDate, x.Voucher.VoucherNumber, x.Voucher.CreatedAtUtc
            })
            .ToListAsync(ct);
        // Allocations are joined to the scoped lines and then grouped by line id, so lines of
        // excluded, unposted, later or non-posting vouchers bring no allocations.
        var allocations = (await scoped
                .Join(db.BillAllocations.AsNoTracking(), x => x.Line.Id, a => a.VoucherLineId, (x, a) => a)
                .Select(a => new { a.VoucherLineId, a.RefType, a.BillReference, a.Amount, a.DueDate })
                .ToListAsync(ct))
            .ToLookup(a => a.VoucherLineId);

        // A ledger counts as bill-wise once any of its lines in scope has an allocation. Every
        // other ledger falls back to a single net row.
        var billWiseIds = lines.Where(l => allocations.Contains(l.Id)).Select(l => l.LedgerId).ToHashSet();
        // On-account parties are added even when they have no lines in scope, but only if they
        // pass the include filter. This lets an opening balance on its own still show.
        var ledgerIds = billWiseIds
            .Concat(onAccount.Where(id => includePartyIds is null || includePartyIds.Contains(id)))
            .Distinct().ToList();
        // With no ledgers to report, the method returns early and skips the ledger query.
        if (ledgerIds.Count == 0) return [];

        var ledgers = await db.Ledgers.AsNoTracking()
            .Where(l => l.CompanyId == companyId && ledgerIds.Contains(l.Id))
            .Select(l => new
            {
                l.Id, l.Name, l.AccountGroupId, GroupName = l.AccountGroup.Name,
                l.OpeningBalance, l.OpeningBalanceType
            })
            .ToListAsync(ct);
        // Voucher date, then creation time, sets the order in which bills open and unreferenced
        // money is queued. First-in-first-out settlement depends on this order.
        var linesByLedger = lines
            .OrderBy(l => l.VoucherDate).ThenBy(l => l.CreatedAtUtc)
            .ToLookup(l => l.LedgerId);

        var result = new List<BillOutstandingLine>();
        foreach (var ledger in ledgers.OrderBy(l => l.Name))
        {
            // The opening balance is signed like the lines, so an opening of 500 credit becomes
            // -500.
            var opening = ledger.OpeningBalanceType == BalanceType.Debit ? ledger.OpeningBalance : -ledger.OpeningBalance;
            var ledgerLines = linesByLedger[ledger.Id].ToList();

            // Amounts are shown unsigned, and the side is read from the sign of the remaining
            // amount. Paid is direct settlement plus first-in-first-out settlement.
            BillOutstandingLine Row(WorkingBill b, bool fallback) => new(
                ledger.Id, ledger.Name, ledger.AccountGroupId, ledger.GroupName,
                b.Reference, b.RefType, b.BillDate, b.DueDate,
                Math.Abs(b.OriginalAmount), b.DirectPaidAmount + b.FifoPaidAmount, Math.Abs(b.RemainingAmount),
                b.RemainingAmount > 0 ? BalanceType.Debit : BalanceType.Credit, fallback, b.InvoiceNumber);

            // Not kept bill-wise: the ledger's net balance is its one row.
            if (!billWiseIds.Contains(ledger.Id))
            {
                // Example: an opening of 1,000 debit, a 400 credit line and a 100 debit line give
                // 700, reported as 700 Debit.
                var net = opening + ledgerLines.Sum(l => l.Side == BalanceType.Debit ? l.Amount : -l.Amount);
                if (Math.Abs(net) > Tolerance)
                    result.Add(Row(new WorkingBill
                    {
                        Reference = OnAccountReference, RefType = BillRefType.OnAccount,
                        OriginalAmount = net, RemainingAmount = net,
                    }, fallback: true));
                continue;
            }

            var bills = new List<WorkingBill>();
            var byReference = new Dictionary<string, WorkingBill>(StringComparer.OrdinalIgnoreCase);
            // Money naming no bill, in date order: (date, voucher number, signed amount).
            var unreferenced = new List<(DateOnly? Date, string? Number, decimal Amount)>();
            // Opening money has no date, so it heads the queue and settles before any dated money.
            if (Math.Abs(opening) > Tolerance) unreferenced.Add((null, null, opening));

            foreach (var line in ledgerLines)
            {
                // Allocation amounts are unsigned; the side of the line they belong to gives them
                // their sign.
                var sign = line.Side == BalanceType.Debit ? 1m : -1m;
                var allocated = 0m;
                foreach (var a in allocations[line.Id])
                {
                    allocated += a.Amount;
                    var amount = sign * a.Amount;
                    // The trimmed key is looked up ignoring case, so "inv-1 " and "INV-1" are the
                    // same bill.
                    var key = a.BillReference.Trim();
                    // An against-reference that names the on-account reference joins the
                    // unreferenced queue and does not open a bill.
                    var settlesOnAccount = a.RefType == BillRefType.AgainstReference
                        && string.Equals(key, OnAccountReference, StringComparison.OrdinalIgnoreCase);
                    if (a.RefType == BillRefType.OnAccount || settlesOnAccount)
                    {
                        unreferenced.Add((line.VoucherDate, line.VoucherNumber, amount));
                        continue;
                    }

                    // The first allocation to a reference opens the bill with that line's date,
                    // voucher number and due date; later allocations only add to it. If an
                    // against-reference comes first, the bill it opens is not explicit.
                    if (!byReference.TryGetValue(key, out var bill))
                    {
                        bill = new WorkingBill
                        {
                            Reference = key, RefType = a.RefType, BillDate = line.VoucherDate,
                            InvoiceNumber = line.VoucherNumber, DueDate = a.DueDate,
                            IsExplicit = a.RefType != BillRefType.AgainstReference,
                        };
                        byReference[key] = bill;
                        bills.Add(bill);
                    }

                    // Against an explicit bill, the money counts as paid and lowers the remainder;
                    // otherwise it adds to the bill's own amount. Example: a new reference of
                    // 1,000 on a debit line, then 300 against it on a credit line, gives original
                    // 1,000, paid 300, remaining 700.
                    if (a.RefType == BillRefType.AgainstReference && bill.IsExplicit)
                        bill.DirectPaidAmount += a.Amount;
                    else
                        bill.OriginalAmount += amount;
                    bill.RemainingAmount += amount;
                }

                // Whatever the allocations leave uncovered is queued as unreferenced; a 1,000 line
                // with 800 allocated queues 200. A zero or negative rest queues nothing.
                var rest = line.Amount - allocated;
                if (rest > Tolerance) unreferenced.Add((line.VoucherDate, line.VoucherNumber, sign * rest));
            }

            // Only listed on-account parties use the queued money; for other bill-wise ledgers it
            // is discarded.
            if (onAccount.Contains(ledger.Id))
            {
                if (method == UnreferencedSettlementMethod.Fifo)
                {
                    foreach (var (date, number, amount) in unreferenced)
                    {
                        // Oldest opposite bills first (undated opening money before dated bills).
                        var left = amount;
                        // Only bills whose sign is opposite to the money can absorb it, and they
                        // are taken oldest first, with undated bills sorting as earliest.
                        foreach (var bill in bills
                                     .Where(b => Math.Sign(b.RemainingAmount) == -Math.Sign(left))
                                     .OrderBy(b => b.BillDate ?? DateOnly.MinValue).ToList())
                        {
                            if (Math.Abs(left) <= Tolerance) break;
                            // Each step settles the smaller of what is left and the bill's
                            // remainder. Example: -500 against bills of 300 and 400 closes the
                            // first to 0, lowers the second to 200, and leaves nothing.
                            var apply = Math.Min(Math.Abs(left), Math.Abs(bill.RemainingAmount));
                            bill.RemainingAmount += Math.Sign(left) * apply;
                            bill.FifoPaidAmount += apply;
                            left -= Math.Sign(left) * apply;
                        }

                        // Money left with no bill to settle becomes its own on-account bill, dated
                        // like the entry it came from.
                        if (Math.Abs(left) > Tolerance)
                            bills.Add(new WorkingBill
                            {
                                Reference = OnAccountReference, RefType = BillRefType.OnAccount,
                                BillDate = date, InvoiceNumber = number,
                                OriginalAmount = left, RemainingAmount = left,
                            });
                    }
                }
                else
                {
                    // Everything unreferenced stays together on account, dated by its first entry.
                    var total = unreferenced.Sum(u => u.Amount);
                    // Unreferenced money that nets to zero leaves no row. The date is that of the
                    // first dated entry, or null when only the opening balance was queued.
                    if (Math.Abs(total) > Tolerance)
                        bills.Add(new WorkingBill
                        {
                            Reference = OnAccountReference, RefType = BillRefType.OnAccount,
                            BillDate = unreferenced.FirstOrDefault(u => u.Date.HasValue).Date,
                            OriginalAmount = total, RemainingAmount = total,
                        });
                }
            }

            // Settled bills are left out. Within a ledger, rows follow the order in which bills
            // were created, and ledgers come in name order.
            result.AddRange(bills.Where(b => Math.Abs(b.RemainingAmount) > Tolerance).Select(b => Row(b, fallback: false)));
        }

        return result;
    }
}
