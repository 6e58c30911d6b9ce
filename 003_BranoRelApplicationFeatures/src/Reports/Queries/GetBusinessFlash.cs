/*
 * Builds a one-screen business summary for a company over a date range of at most MaxDays days. It
 * covers sales, tender mix, cash, receipts and payments, purchases, hourly and daily sales,
 * cashiers, top items, groups and customers, pace against the period before, month to date,
 * receivables and payables, post-dated entries, stock, margin and route collections. Handle reads
 * the company, its account groups and its ledgers first. It loads every relevant voucher once,
 * from the earlier of the previous-period start and the month start up to the To date, and slices
 * that list in memory for each section. Ledgers are sorted into cash, bank and expense sets by
 * walking the group tree, and those sets drive every section after the sales loop. Ledger closing
 * balances and stock valuation come from shared calculators, and the finished sections are then
 * passed to FlashHighlights and FlashCollections.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

public partial class GetBusinessFlashQueryHandler
    : IRequestHandler<GetBusinessFlashQuery, BusinessFlashDto>
{
    /// <summary>
    /// Every query below is filtered by request.CompanyId, so nothing from another company enters
    /// the totals. The sections must run in the order written: the sales loop fills billValue,
    /// activeCustomers and the tender map, which later sections read.
    /// </summary>
    public async Task<BusinessFlashDto> Handle(GetBusinessFlashQuery request, CancellationToken ct)
    {
        // Only the name is projected, because it is used solely in the returned header; a missing
        // company stops the request with NotFoundException before any other query runs.
        var company = await _db.Companies.AsNoTracking()
            .Where(c => c.Id == request.CompanyId)
            .Select(c => new { c.Name }).FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException(nameof(Domain.Entities.Accounting.Company), request.CompanyId);

        // An injected clock wins when present; otherwise today is the UTC date shifted by the Ist
        // offset, the same offset the hourly section uses.
        var today = (_clock?.Today) ?? DateOnly.FromDateTime(DateTime.UtcNow.Add(Ist));
        // Missing dates collapse onto each other. With no dates, both ends are today; with only
        // From set, the report covers that single day; with only To set, it covers that single day
        // as well.
        var toDate = request.ToDate ?? request.FromDate ?? today;
        var fromDate = request.FromDate ?? toDate;
        if (fromDate > toDate) throw new ValidationException("The From date is after the To date.");

        // The period is counted inclusively, so days 10 to 16 give 16 − 10 + 1 = 7.
        var days = toDate.DayNumber - fromDate.DayNumber + 1;
        if (days > MaxDays) throw new ValidationException($"Choose a period of up to {MaxDays} days.");

        // The comparison period has the same length and ends the day before From. For days 10 to
        // 16 (7 days) it runs from day 3 to day 9.
        var prevTo = fromDate.AddDays(-1);
        var prevFrom = fromDate.AddDays(-days);
        var monthFrom = new DateOnly(toDate.Year, toDate.Month, 1);
        // Taking the earlier of the month start and the previous-period start lets the single
        // voucher query below serve the current period, the pace comparison and month to date.
        var loadFrom = monthFrom < prevFrom ? monthFrom : prevFrom;

        // These masters supply Split, which breaks a voucher's lines into trade, discount, tax,
        // other and round parts, and IsBillParty, which both the customer and tender logic use.
        var masters = await GetVoucherRegisterQueryHandler.RegisterMasters.LoadAsync(_db, request.CompanyId, ct);

        var groups = await _db.AccountGroups.AsNoTracking()
            .Where(g => g.CompanyId == request.CompanyId)
            .Select(g => new { g.Id, g.Name, g.ParentGroupId, g.Nature })
            .ToListAsync(ct);
        // The id map lets GroupIs climb parent links without querying again.
        var groupById = groups.ToDictionary(g => g.Id);

        // ── Ledgers ────────────────────────────────────────────────────────────
        var ledgers = await _db.Ledgers.AsNoTracking()
            .Where(l => l.CompanyId == request.CompanyId)
            .Select(l => new { l.Id, l.Name, l.AccountGroupId })
            .ToListAsync(ct);
        var ledgerName = ledgers.ToDictionary(l => l.Id, l => l.Name);

        // Returns null for an unknown ledger id. Callers either fall back to an empty string or
        // pass the null on to the name tests.
        string? LedgerName(Guid id) => ledgerName.TryGetValue(id, out var name) ? name : null;
        // A group that is missing from the map counts as not matching rather than throwing. A
        // group matches when it or one of its parents carries the reserved group's name.
        bool GroupIs(Guid groupId, string groupName)
        {
            // The seen set stops the walk on a cycle in the parent links. The loop also ends at a
            // root (null parent) or at a group id missing from the map.
            var seen = new HashSet<Guid>();
            for (Guid? id = groupId; id is { } gid && seen.Add(gid) && groupById.TryGetValue(gid, out var g); id = g.ParentGroupId)
                if (string.Equals(g.Name, groupName, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // These sets are built once and reused by the tender, cash, receipt, payment, purchase,
        // position and post-dated sections.
        var cashIds = ledgers.Where(l => GroupIs(l.AccountGroupId, "Cash-in-Hand")).Select(l => l.Id).ToHashSet();
        var bankIds = ledgers.Where(l => GroupIs(l.AccountGroupId, "Bank Accounts")).Select(l => l.Id).ToHashSet();
        // A ledger counts as an expense if it sits anywhere under either expense group.
        var expenseIds = ledgers.Where(l => GroupIs(l.AccountGroupId, "Direct Expenses")
                                            || GroupIs(l.AccountGroupId, "Indirect Expenses"))
            .Select(l => l.Id).ToHashSet();

        // ── Vouchers ───────────────────────────────────────────────────────────
        var loaded = await _db.Vouchers.AsNoTracking()
            .Include(v => v.VoucherType).Include(v => v.Lines).Include(v => v.ItemLines)
            .Where(v => v.CompanyId == request.CompanyId
                        && v.VoucherDate >= loadFrom && v.VoucherDate <= toDate
                        && (v.Status == VoucherStatus.Posted || v.Status == VoucherStatus.Draft)
                        && v.VoucherType != null
                        && Loaded.Contains(v.VoucherType.Category))
            .AsSplitQuery()
            .ToListAsync(ct);

        // Drafts stay in this list only so the sales section can count draft sales; every money
        // figure is built from the posted list below it.
        var all = loaded.Where(v => v.VoucherDate >= fromDate && v.VoucherDate <= toDate).ToList();
        var posted = all.Where(v => v.Status == VoucherStatus.Posted).ToList();
        var sales = posted.Where(IsSales).ToList();
        // Credit notes are treated as sales returns throughout, valued on their credit side.
        var returns = posted.Where(v => v.VoucherType.Category == VoucherCategory.CreditNote).ToList();

        // ── Sales ──────────────────────────────────────────────────────────────
        decimal grossAmc = 0, discAmc = 0, taxAmc = 0, otherAmc = 0, roundAmc = 0, invAmc = 0, qtyTotal = 0;
        var lineCount = 0;
        var custPhones = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var tenders = new Dictionary<string, (HashSet<Guid> Refs, decimal Amount)>(StringComparer.OrdinalIgnoreCase);
        var billValue = new Dictionary<Guid, decimal>();
        var interstateByMode = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        var activeCustomers = new Dictionary<string, (string Name, HashSet<Guid> Invoices, decimal Amount, decimal Qty)>(StringComparer.OrdinalIgnoreCase);

        // This loop alone fills the sales totals, the distinct customer keys, the tender map,
        // billValue and activeCustomers. The hourly, cashier, daily and pace sections all rely on
        // billValue holding every sale id.
        foreach (var v in sales)
        {
            var inter = IsInterState(v);
            // Lines with an unknown ledger are passed with an empty name, so the split still
            // receives every line of the voucher.
            var split = masters.Split(v.Lines.Select(l => (l.LedgerId, LedgerName(l.LedgerId) ?? string.Empty, l.Side, l.Amount)),
                                      BalanceType.Debit);
            var bill = InvoiceValue(v, BalanceType.Debit);
            // The stored bill value is reused later so the hourly, cashier and daily totals match
            // the sales total exactly.
            billValue[v.Id] = bill;

            // Outward item lines are preferred. A sale with no outward lines falls back to all of
            // its item lines, so quantity and line count are never left empty just because of how
            // the lines are flagged.
            var stock = v.ItemLines.Where(i => !i.IsInward).ToList();
            if (stock.Count == 0) stock = v.ItemLines.ToList();
            // When the split finds no trade amount, the gross falls back to the sum of the stock
            // line amounts.
            var trade = split.Trade != 0 ? split.Trade : stock.Sum(i => i.Amount);

            grossAmc += trade;
            discAmc += split.Discount;
            taxAmc += split.Tax;
            otherAmc += split.Other;
            roundAmc += split.Round;
            invAmc += bill;
            qtyTotal += stock.Sum(i => i.Quantity);
            lineCount += stock.Count;

            // Distinct customers: the bill party ledger first, then the buyer's phone digits, then the buyer's name.
            var partyId = v.PartyLedgerId is { } pid && masters.IsBillParty(pid)
                ? pid
                : v.Lines.Where(l => masters.IsBillParty(l.LedgerId)).Select(l => (Guid?)l.LedgerId).FirstOrDefault();
            // The key prefixes keep the three identity sources apart. A phone keeps only its
            // digits, so the same number written with spaces or dashes maps to one key. A blank or
            // walk-in buyer name gives no key, and that sale is not counted as a customer.
            var key = partyId is { } party ? "L:" + party
                : !string.IsNullOrWhiteSpace(v.BuyerPhoneNumber) ? "P:" + new string(v.BuyerPhoneNumber.Where(char.IsDigit).ToArray())
                : string.IsNullOrWhiteSpace(v.BuyerName) || IsWalkIn(v.BuyerName) ? null
                : "N:" + v.BuyerName.Trim();
            if (key != null)
            {
                custPhones.Add(key);
                // The display name prefers the party ledger, then the buyer's name, then the raw
                // phone. It is fixed by the first voucher seen for each key.
                var displayName = (partyId is { } p ? LedgerName(p) : null)
                                  ?? (string.IsNullOrWhiteSpace(v.BuyerName)
                                      ? v.BuyerPhoneNumber?.Trim() ?? string.Empty
                                      : v.BuyerName.Trim());
                // An existing entry keeps its first name and its invoice set. Because the set is
                // shared by reference, the Add below updates the stored set before the tuple is
                // rewritten with the new amount and quantity.
                var (keyName, invoices, amount, qty) = activeCustomers.TryGetValue(key, out var a)
                    ? a : (displayName, new HashSet<Guid>(), 0m, 0m);
                invoices.Add(v.Id);
                activeCustomers[key] = (keyName, invoices, amount + bill, qty + stock.Sum(i => i.Quantity));
            }

            // Only positive debit lines count as tender, since the money taken shows on the debit
            // side of a sale.
            foreach (var l in v.Lines.Where(l => l.Side == BalanceType.Debit && l.Amount > 0))
            {
                var roleName = LedgerName(l.LedgerId);
                // Round-off and discount lines are skipped so they are not reported as a payment
                // mode.
                if (IsRoundOff(roleName) || IsDiscountName(roleName)) continue;
                // Cash ledgers and bill-party ledgers are decided here. Any other ledger is handed
                // to TenderModes.Of together with its narration, its name and whether it is a bank
                // ledger.
                var mode = cashIds.Contains(l.LedgerId) ? "Cash"
                    : masters.IsBillParty(l.LedgerId) ? "Credit (on account)"
                    : TenderModes.Of(l.Narration, roleName, bankIds.Contains(l.LedgerId));

                // A new mode starts with an empty voucher set. Refs counts distinct vouchers, so
                // two lines of one bill in the same mode count once.
                if (!tenders.TryGetValue(mode, out var t)) t = ([], 0m);
                t.Refs.Add(v.Id);
                tenders[mode] = (t.Refs, t.Amount + l.Amount);

                if (inter) interstateByMode[mode] = interstateByMode.GetValueOrDefault(mode) + l.Amount;
            }
        }

        var returnValue = new Dictionary<Guid, decimal>();
        // Each return's value is kept by id so cashier and daily returns can reuse it without
        // recomputing.
        foreach (var r in returns) returnValue[r.Id] = InvoiceValue(r, BalanceType.Credit);
        var retValueTotal = returnValue.Values.Sum();

        // Net sales is gross minus discount, and the figure after returns is invoice value minus
        // return value. The average bill is 0 when there are no sales, which avoids dividing by
        // zero. Only the draft count reads the unposted vouchers.
        var salesDto = new FlashSalesDto(
            sales.Count, R(grossAmc), R(discAmc), R(grossAmc - discAmc), R(taxAmc), R(otherAmc), R(roundAmc),
            R(invAmc), returns.Count, R(retValueTotal), R(invAmc - retValueTotal),
            sales.Count == 0 ? 0 : R(invAmc / sales.Count),
            qtyTotal, lineCount, custPhones.Count,
            all.Count(v => v.Status == VoucherStatus.Draft && IsSales(v)));

        // ── Cash ───────────────────────────────────────────────────────────────
        var tenderTotal = tenders.Values.Sum(t => t.Amount);
        // Each mode's share is its amount over the total of all modes. For example, Cash 600 out
        // of 1000 gives 60, and every share is 0 when the total is 0.
        var tenderBreakdown = tenders
            .Select(kv => new FlashTenderDto(kv.Key, kv.Value.Refs.Count, R(kv.Value.Amount),
                                             tenderTotal == 0 ? 0 : R(kv.Value.Amount * 100 / tenderTotal)))
            .OrderByDescending(t => t.Amount).ToList();

        // The opening figure is the closing balance on the day before From, so entries dated on
        // From itself fall inside the period's cash flow.
        var openingCash = await LedgerBalanceCalculator.GetClosingBalancesForLedgersAsync(
            _db, request.CompanyId, cashIds, fromDate.AddDays(-1), ct);
        var cashAtOpen = openingCash.Sum(b => b.Net);
        var closingCash = await LedgerBalanceCalculator.GetClosingBalancesForLedgersAsync(
            _db, request.CompanyId, cashIds, toDate, ct);
        var cashAtClose = closingCash.Sum(b => b.Net);

        // The query is skipped when there are no cash ledgers. Memorandum and reversing-journal
        // vouchers are left out of cash movement.
        var cashFlow = cashIds.Count == 0
            ? new List<(BalanceType Side, decimal Amount)>()
            : (await _db.VoucherLines.AsNoTracking()
                .Join(_db.Vouchers.AsNoTracking(), l => l.VoucherId, v => v.Id, (l, v) => new { l, v })
                .Where(x => x.v.CompanyId == request.CompanyId
                            && x.v.Status == VoucherStatus.Posted
                            && x.v.VoucherDate >= fromDate && x.v.VoucherDate <= toDate
                            && cashIds.Contains(x.l.LedgerId)
                            && x.v.VoucherType.Category != VoucherCategory.Memorandum
                            && x.v.VoucherType.Category != VoucherCategory.ReversingJournal)
                .Select(x => new { x.l.Side, x.l.Amount })
                .ToListAsync(ct))
              .Select(x => (Side: x.Side, Amount: x.Amount)).ToList();
        // Debits to a cash ledger count as cash in and credits as cash out.
        var cashIn = cashFlow.Where(x => x.Side == BalanceType.Debit).Sum(x => x.Amount);
        var cashOut = cashFlow.Where(x => x.Side == BalanceType.Credit).Sum(x => x.Amount);

        var cashDto = new FlashCashDto(R(cashAtOpen), R(cashIn), R(cashOut), R(cashAtClose));

        // ── Money movement ─────────────────────────────────────────────────────
        var recs = posted.Where(v => v.VoucherType.Category == VoucherCategory.Receipt).ToList();
        decimal cashRec = 0, bankRec = 0;
        foreach (var r in recs)
            foreach (var l in r.Lines.Where(l => l.Side == BalanceType.Debit))
            {
                // Any receipt debit that is not cash, round-off or discount is counted as bank,
                // whether or not the ledger is in the bank set.
                if (cashIds.Contains(l.LedgerId)) cashRec += l.Amount;
                else if (!IsRoundOff(LedgerName(l.LedgerId)) && !IsDiscountName(LedgerName(l.LedgerId)))
                    bankRec += l.Amount;
            }

        var pays = posted.Where(v => v.VoucherType.Category == VoucherCategory.Payment).ToList();
        decimal paidOut = 0, paidToParties = 0, paidExpenses = 0;
        foreach (var p in pays)
        {
            // Paid out counts only money leaving cash or bank ledgers on the credit side.
            paidOut += p.Lines.Where(l => l.Side == BalanceType.Credit
                                          && (cashIds.Contains(l.LedgerId) || bankIds.Contains(l.LedgerId))).Sum(l => l.Amount);
            foreach (var l in p.Lines.Where(l => l.Side == BalanceType.Debit))
            {
                // Debits go to parties first and then to expense ledgers. A debit that fits
                // neither stays only in the remainder worked out below.
                if (IsRoundOff(LedgerName(l.LedgerId))) continue;
                if (masters.IsBillParty(l.LedgerId)) paidToParties += l.Amount;
                else if (expenseIds.Contains(l.LedgerId)) paidExpenses += l.Amount;
            }
        }

        // The "other" payments figure is whatever remains after parties and expenses, floored at
        // zero. For example, paid out 1000 with 600 to parties and 300 to expenses leaves 100.
        var moveDto = new FlashMoneyMovementDto(
            recs.Count, R(cashRec), R(bankRec), R(cashRec + bankRec),
            pays.Count, R(paidToParties), R(paidExpenses),
            R(Math.Max(0, paidOut - paidToParties - paidExpenses)),
            R(paidOut));

        // ── Purchases ──────────────────────────────────────────────────────────
        var prc = posted.Where(v => v.VoucherType.Category == VoucherCategory.Purchase).ToList();
        var dbn = posted.Where(v => v.VoucherType.Category == VoucherCategory.DebitNote).ToList();
        // Purchase value is read on the credit side and debit notes on the debit side, which
        // mirrors how sales and returns are valued.
        var prcValue = prc.Sum(v => InvoiceValue(v, BalanceType.Credit));
        decimal purchaseOnCredit = 0, purchasePaid = 0, interstatePurchase = 0;
        foreach (var p in prc)
        {
            var value = InvoiceValue(p, BalanceType.Credit);
            if (IsInterState(p)) interstatePurchase += value;
            var paidNow = p.Lines.Where(l => l.Side == BalanceType.Credit
                                             && (cashIds.Contains(l.LedgerId) || bankIds.Contains(l.LedgerId))).Sum(l => l.Amount);
            // The amount paid at once is capped at the bill. A bill of 1000 with 300 paid gives
            // paid 300 and on credit 700. With 1200 paid it gives paid 1000 and on credit 0.
            purchasePaid += Math.Min(paidNow, value);
            purchaseOnCredit += Math.Max(0, value - Math.Min(paidNow, value));
        }

        var dbnValue = dbn.Sum(v => InvoiceValue(v, BalanceType.Debit));
        // Local purchases are reported as the total purchase value minus the inter-state part.
        var purDto = new FlashPurchasesDto(
            prc.Count, R(prcValue), dbn.Count, R(dbnValue), R(prcValue - dbnValue),
            R(purchaseOnCredit), R(purchasePaid), R(prcValue - interstatePurchase), R(interstatePurchase));

        // ── Hourly ─────────────────────────────────────────────────────────────
        var hourly = sales
            .GroupBy(v => v.CreatedAtUtc == default ? -1 : v.CreatedAtUtc.ToOffset(Ist).Hour)
            .Where(g => g.Key >= 0)
            .Select(g => new FlashHourDto(g.Key, HourLabel(g.Key), g.Count(), R(g.Sum(v => billValue[v.Id]))))
            .OrderBy(h => h.Hour).ToList();

        // Returns are included so that a cashier who only took returns still gets a name.
        var creatorIds = sales.Concat(returns).Select(v => v.CreatedByUserId).OfType<Guid>().Distinct().ToList();
        // Users are queried only when there is at least one creator id, which avoids an empty
        // Contains query.
        var names = creatorIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await _db.Users.AsNoTracking().Where(u => creatorIds.Contains(u.Id))
                .ToDictionaryAsync(u => u.Id, u => u.FullName, ct);
        var userNames = names;

        // A missing creator id, an unknown user or a blank name all fall back to "(unknown)", so
        // those vouchers share one cashier row.
        string RungBy(Voucher v) => v.CreatedByUserId is { } uid && userNames.TryGetValue(uid, out var name)
                                    && !string.IsNullOrWhiteSpace(name)
            ? name
            : "(unknown)";

        // Returns are keyed by cashier name without regard to case, matching the grouping of
        // sales, so each return total attaches to the right sales row.
        var cashierReturns = returns.GroupBy(RungBy, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => (g.Count(), g.Sum(v => returnValue[v.Id])), StringComparer.OrdinalIgnoreCase);
        // Cashiers with sales get their return figures attached. Cashiers who have only returns
        // are appended with zero sales, and the whole list is ordered by sales amount.
        var cashiers = sales.GroupBy(RungBy, StringComparer.OrdinalIgnoreCase)
            .Select(g => new FlashCashierDto(g.Key, g.Count(), R(g.Sum(v => billValue[v.Id])),
                                             R(g.Sum(v => billValue[v.Id]) / g.Count()),
                                             cashierReturns.TryGetValue(g.Key, out var rr) ? rr.Item1 : 0,
                                             cashierReturns.TryGetValue(g.Key, out var rv) ? R(rv.Item2) : 0))
            .Concat(cashierReturns.Where(c => !cashierReturns.Keys.Intersect(sales.Select(RungBy), StringComparer.OrdinalIgnoreCase).Contains(c.Key))
                                  .Select(kv => new FlashCashierDto(kv.Key, 0, 0, 0, kv.Value.Item1, R(kv.Value.Item2))))
            .OrderByDescending(c => c.Amount).ToList();

        // The same preference for outward lines as in the sales loop is used, so product
        // quantities agree with the sales total.
        var saleLines = sales.SelectMany(v =>
            (v.ItemLines.Any(l => !l.IsInward) ? v.ItemLines.Where(i => !i.IsInward) : v.ItemLines)
                .Select(i => (v.Id, i.StockItemId, i.Quantity, Amount: i.Amount))).ToList();

        // Id → (name, group) and group id → name, read from the stock master.
        var itemIds = saleLines.Select(l => l.StockItemId).Distinct().ToList();
        // Only the items that actually appear in sales are read from the stock master.
        Dictionary<Guid, (string Name, Guid? ItemGroupId)> items = itemIds.Count == 0
            ? new Dictionary<Guid, (string Name, Guid? ItemGroupId)>()
            : (await _db.StockItems.AsNoTracking().Where(s => itemIds.Contains(s.Id))
                .Select(s => new { s.Id, s.Name, s.ItemGroupId })
                .ToListAsync(ct))
              .ToDictionary(s => s.Id, s => (s.Name, s.ItemGroupId));
        var groupIds = items.Values.Select(i => i.ItemGroupId).OfType<Guid>().Distinct().ToList();
        var itemGroupNames = groupIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await _db.StockItemGroups.AsNoTracking().Where(g => groupIds.Contains(g.Id))
                .ToDictionaryAsync(g => g.Id, g => g.Name, ct);
        // Products are ranked by amount, with ties broken by name, and only the top TopCount are
        // kept. The last figure is the number of distinct invoices for each item.
        var topProducts = saleLines.GroupBy(l => l.StockItemId)
            .Select(g => new FlashTopDto(
                items.TryGetValue(g.Key, out var it) ? it.Name : "(unnamed stock)",
                g.Sum(x => x.Quantity), R(g.Sum(x => x.Amount)), g.Select(x => x.Id).Distinct().Count()))
            .OrderByDescending(t => t.Amount).ThenBy(t => t.Name).Take(TopCount).ToList();

        // An item missing from the master, without a group, or whose group name was not found all
        // fall under "Ungrouped".
        var topGroups = saleLines
            .GroupBy(l => items.TryGetValue(l.StockItemId, out var it) && it.ItemGroupId is { } gid
                          && itemGroupNames.TryGetValue(gid, out var gn) ? gn : "Ungrouped")
            .Select(g => new FlashTopDto(g.Key, g.Sum(x => x.Quantity), R(g.Sum(x => x.Amount)),
                                         g.Select(x => x.Id).Distinct().Count()))
            .OrderByDescending(t => t.Amount).ThenBy(t => t.Name).Take(TopCount).ToList();

        // ── Days ───────────────────────────────────────────────────────────────
        var days_ = new List<FlashDayDto>();
        // A one-day report has no daily rows. A longer report gets one row per calendar day,
        // including days with no sales.
        if (days > 1)
            for (var d = fromDate; d <= toDate; d = d.AddDays(1))
            {
                // Each iteration copies the date, so each lambda reads that iteration's day.
                var day = d;
                var col = sales.Where(v => v.VoucherDate == day).ToList();
                days_.Add(new FlashDayDto(day, col.Count,
                    R(col.Sum(v => billValue[v.Id])),
                    R(returns.Where(v => v.VoucherDate == day).Sum(v => returnValue[v.Id]))));
            }

        // ── Pace: this period vs the period before ─────────────────────────────
        var prevPart = loaded.Where(v => v.Status == VoucherStatus.Posted && IsSales(v)
                                         && v.VoucherDate >= prevFrom && v.VoucherDate <= prevTo).ToList();
        // The previous period is sliced from the already loaded vouchers, and its values come from
        // InvoiceValue, not from billValue, which holds only current-period sales.
        var prevValue = prevPart.Sum(v => InvoiceValue(v, BalanceType.Debit));
        // Two changes are reported: value through PctOf(invAmc, prevValue) and bill count through
        // PctOf(sales.Count, prevPart.Count).
        var pace = new FlashComparisonDto(prevFrom, prevTo, prevPart.Count,
                                          R(prevValue),
                                          prevPart.Count == 0 ? 0 : R(prevValue / prevPart.Count),
                                          PctOf(invAmc, prevValue),
                                          PctOf(sales.Count, prevPart.Count));

        // ── Month to date ──────────────────────────────────────────────────────
        var monthAll = loaded.Where(v => v.Status == VoucherStatus.Posted
                                         && v.VoucherDate >= monthFrom && v.VoucherDate <= toDate).ToList();
        var mtd = monthAll.Where(IsSales).ToList();
        // Month-to-date figures use posted vouchers from the first day of the To date's month,
        // whatever the From date is.
        decimal mGross = mtd.Sum(v => InvoiceValue(v, BalanceType.Debit)),
                mRet = monthAll.Where(v => v.VoucherType.Category == VoucherCategory.CreditNote).Sum(v => InvoiceValue(v, BalanceType.Credit)),
                mPur = monthAll.Where(v => v.VoucherType.Category == VoucherCategory.Purchase).Sum(v => InvoiceValue(v, BalanceType.Credit)),
                mDbn = monthAll.Where(v => v.VoucherType.Category == VoucherCategory.DebitNote).Sum(v => InvoiceValue(v, BalanceType.Debit));
        // This counts the elapsed days of the month inclusively, so a To date on the 12th gives
        // 12. Net month sales is divided by it to give a daily average, and it is never zero.
        var dayPart = toDate.DayNumber - monthFrom.DayNumber + 1;

        var monthDto = new FlashMonthDto(
            monthFrom, toDate, mtd.Count, R(mGross), R(mRet), R(mGross - mRet), R(mPur), R(mDbn),
            R(mPur - mDbn), R((mGross - mRet) / dayPart));

        // ── Position ───────────────────────────────────────────────────────────
        var debtorIds = ledgers.Where(l => GroupIs(l.AccountGroupId, "Sundry Debtors")).Select(l => l.Id).ToList();
        var creditorIds = ledgers.Where(l => GroupIs(l.AccountGroupId, "Sundry Creditors")).Select(l => l.Id).ToList();
        // Both balance sets are taken at the To date, so the position describes the end of the
        // period.
        var debtorBalances = await LedgerBalanceCalculator.GetClosingBalancesForLedgersAsync(
            _db, request.CompanyId, debtorIds, toDate, ct);
        var creditorBalances = await LedgerBalanceCalculator.GetClosingBalancesForLedgersAsync(
            _db, request.CompanyId, creditorIds, toDate, ct);
        // Banks whose rounded balance is zero are dropped, and the rest are listed by ledger name.
        var banks = (await LedgerBalanceCalculator.GetClosingBalancesForLedgersAsync(
                _db, request.CompanyId, bankIds, toDate, ct))
            .Where(b => R(b.Net) != 0)
            .OrderBy(b => b.LedgerName)
            .Select(b => new FlashBankDto(b.LedgerName, R(b.Net)))
            .ToList();
        // Positive debtor balances are receivables and negative creditor balances are payables,
        // negated to show as positive. Negative debtor balances are reported separately, also
        // negated. Counts use rounded balances, so a tiny residue is not counted.
        var posDto = new FlashPositionDto(toDate,
            R(debtorBalances.Where(b => b.Net > 0).Sum(b => b.Net)),
            debtorBalances.Count(b => R(b.Net) > 0),
            R(-creditorBalances.Where(b => b.Net < 0).Sum(b => b.Net)),
            creditorBalances.Count(b => R(b.Net) < 0),
            R(-debtorBalances.Where(b => b.Net < 0).Sum(b => b.Net)),
            banks, R(banks.Sum(b => b.Balance)));

        // ── Post-dated receipts and payments ───────────────────────────────────
        var pdcTo = toDate.AddDays(90);
        // This covers posted receipts and payments dated within 90 days after the To date. They
        // are taken earliest first and limited to 50.
        var pdcVouchers = await _db.Vouchers.AsNoTracking()
            .Include(v => v.VoucherType).Include(v => v.Lines)
            .Where(v => v.CompanyId == request.CompanyId
                        && v.VoucherDate > toDate && v.VoucherDate <= pdcTo
                        && v.Status == VoucherStatus.Posted
                        && v.VoucherType != null
                        && (v.VoucherType.Category == VoucherCategory.Receipt
                            || v.VoucherType.Category == VoucherCategory.Payment))
            .OrderBy(v => v.VoucherDate)
            .Take(50)
            .AsSplitQuery()
            .ToListAsync(ct);
        // A receipt is money in: its cash/bank debit is the bank, its other lines the party.
        FlashPostDatedDto ToPostDatedDto(Voucher v)
        {
            // A receipt has its money on the debit side and a payment on the credit side. The bank
            // is the first cash or bank line on that side and is null when there is none.
            var moneyIn = v.VoucherType.Category == VoucherCategory.Receipt;
            var moneySide = moneyIn ? BalanceType.Debit : BalanceType.Credit;
            var bank = v.Lines.Where(l => l.Side == moneySide && (bankIds.Contains(l.LedgerId) || cashIds.Contains(l.LedgerId)))
                .Select(l => LedgerName(l.LedgerId)).FirstOrDefault();
            // The party is the first line on the other side, or an empty string when no such line
            // exists.
            var party = v.Lines.Where(l => l.Side != moneySide).Select(l => LedgerName(l.LedgerId)).FirstOrDefault();
            return new FlashPostDatedDto(v.VoucherDate, v.VoucherType.Name, v.VoucherNumber, party ?? string.Empty,
                bank, R(InvoiceValue(v, moneySide)), moneyIn);
        }
        var postDated = pdcVouchers.Select(v => ToPostDatedDto(v)).ToList();

        // ── Stock and margin ───────────────────────────────────────────────────
        FlashStockDto stockDto;
        FlashMarginDto? marginDto = null;
        {
            // Closing quantity and value per item as of the To date come from the stock valuation
            // calculator.
            var asOf = await StockValuationCalculator.GetItemClosingAsOfAsync(
                _db, request.CompanyId, toDate, ct);

            var stockItems = await _db.StockItems.AsNoTracking()
                .Where(s => s.CompanyId == request.CompanyId)
                .Select(s => new { s.Id, s.SalesRate, s.Mrp, s.OpeningStockQty, s.OpeningStockRate, s.PurchaseRate })
                .ToListAsync(ct);

            decimal onHand = 0, worth = 0, worthAtSale = 0;
            int itemCount = 0, outOfStock = 0;
            foreach (var s in stockItems)
            {
                // An item with no valuation entry is skipped completely.
                if (!asOf.TryGetValue(s.Id, out var pos)) continue;
                // A negative quantity is counted as out of stock and kept out of the totals. A
                // zero quantity is ignored.
                if (pos.Quantity < 0) { outOfStock++; continue; }
                if (pos.Quantity == 0) continue;
                itemCount++;
                onHand += pos.Quantity;
                worth += pos.Value;
                // The selling price falls back from SalesRate to Mrp and then to 0, so an item
                // without either adds nothing to worth at sale.
                var sell = s.SalesRate > 0 ? s.SalesRate : s.Mrp ?? 0;
                worthAtSale += pos.Quantity * sell;
            }

            // Quantity on hand is rounded to 3 places. Value at cost is returned only when the
            // request asks for costs, and is null otherwise.
            stockDto = new FlashStockDto(itemCount, Math.Round(onHand, 3, MidpointRounding.AwayFromZero), R(worthAtSale),
                request.ShowCosts ? R(worth) : null, outOfStock);

            // The margin is calculated only when costs are shown, which keeps the extra cost-rate
            // query out of ordinary requests.
            if (request.ShowCosts)
            {
                var involved = sales.Concat(returns).Select(v => v.Id).ToList();
                var involvedItems = sales.Concat(returns).SelectMany(v => v.ItemLines.Select(l => l.StockItemId)).ToHashSet();
                // Opening quantity, opening rate and purchase rate are passed only for items that
                // occur in the period's sales or returns.
                var seeds = stockItems.Where(s => involvedItems.Contains(s.Id))
                    .Select(s => new StockValuationCalculator.StockCostSeed(s.Id,
                        s.OpeningStockQty, s.OpeningStockRate, s.PurchaseRate)).ToList();
                var rates = await StockValuationCalculator.GetCostRatesAtVouchersAsync(
                    _db, request.CompanyId, seeds, involved, ct);

                decimal salesCost = 0, returnCost = 0, returnAmount = 0;
                foreach (var s in sales)
                {
                    var treat = s.ItemLines.Any(l => !l.IsInward) ? s.ItemLines.Where(l => !l.IsInward) : s.ItemLines;
                    // A pair of voucher and item with no rate counts at a cost of 0.
                    foreach (var l in treat) salesCost += l.Quantity * rates.GetValueOrDefault((s.Id, l.StockItemId), 0m);
                }

                foreach (var r in returns)
                    foreach (var l in r.ItemLines)
                    {
                        returnCost += l.Quantity * rates.GetValueOrDefault((r.Id, l.StockItemId), 0m);
                        returnAmount += l.Amount;
                    }

                // Net sales here uses the return item-line amounts rather than the return invoice
                // value, so it stays on the same pre-tax trade basis as gross minus discount.
                var netSales = grossAmc - discAmc - returnAmount;
                var netCost = salesCost - returnCost;
                // The margin percent is rounded to 2 places and is 0 when net sales is 0. For
                // example, net sales 1000 with cost 750 gives 250 and 25.00.
                marginDto = new FlashMarginDto(R(netSales), R(netCost), R(netSales - netCost),
                    netSales == 0 ? 0 : Math.Round((netSales - netCost) * 100 / netSales, 2, MidpointRounding.AwayFromZero));
            }
        }

        // An empty display name becomes "(no name)". Customers are ranked by amount, then by name,
        // and only the top TopCount are kept.
        var customers = activeCustomers.Values
            .Select(c => new FlashTopDto(c.Name.Length == 0 ? "(no name)" : c.Name, c.Qty, R(c.Amount), c.Invoices.Count))
            .OrderByDescending(c => c.Amount).ThenBy(c => c.Name).Take(TopCount).ToList();

        // ── Route collections ──────────────────────────────────────────────────
        var collectorBils = await _db.RouteCollections.AsNoTracking()
            .Where(c => c.CompanyId == request.CompanyId && c.Status != RouteCollectionStatus.Cancelled
                        && c.CollectionDate <= toDate
                        && (c.CollectionDate >= fromDate || c.Status == RouteCollectionStatus.Collected))
            .Select(c => new { c.CollectorName, c.CollectionDate, c.Status, c.TotalAmount, c.HandedOverAmount })
            .ToListAsync(ct);
        // Cancelled collections are left out. Collections dated in the period are included, along
        // with older ones still marked Collected, and each row is flagged when its status is
        // HandedOver.
        var collect = FlashCollections.Build(
            collectorBils.Select(c => new FlashCollections.Row(
                c.CollectorName, c.CollectionDate, c.Status == RouteCollectionStatus.HandedOver, c.TotalAmount, c.HandedOverAmount)),
            fromDate, toDate);

        // The highlights are built from the finished sections. The pending-collections note is
        // appended only when FlashCollections produces one.
        var highlights = FlashHighlights.Build(
            salesDto, tenderBreakdown, hourly, cashiers, topProducts, pace, monthDto, posDto, cashDto, days);
        var pending = FlashCollections.PendingHighlight(collect);
        if (pending is not null) highlights.Add(pending);

        // Route collections are returned as null instead of an empty list when there are none.
        return new BusinessFlashDto(fromDate, toDate, company.Name,
            salesDto, tenderBreakdown, cashDto, moveDto, purDto, hourly, cashiers, topProducts, topGroups, days_,
            pace, monthDto, posDto, postDated, stockDto, marginDto,
            highlights, customers, collect.Count > 0 ? collect : null);
    }

    /// <summary>
    /// This limits the top products, top groups and top customers lists.
    /// </summary>
    private const int TopCount = 10;
}
