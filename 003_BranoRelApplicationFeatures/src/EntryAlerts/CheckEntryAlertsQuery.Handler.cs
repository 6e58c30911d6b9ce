using System.Text.Json.Serialization;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.Ledgers.Queries;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.EntryAlerts;

/// <summary>
/// The alert engine for entry screens. The entry screen sends what it has (the item and
/// party ledgers, the rates being entered, the editing voucher's id) and gets back the
/// alerts the company's settings ask for. One engine for both sides: the side says which
/// checks fit the entry.
///
/// It reads only - a missing item or a missing comparison base simply yields nothing.
/// Prior transactions are judged as of the entered date, and the editing voucher never
/// alerts against itself.
/// </summary>
public sealed class CheckEntryAlertsQueryHandler : IRequestHandler<CheckEntryAlertsQuery, EntryAlertsResult>
{
    private readonly IApplicationDbContext _db;
    private readonly IMediator _mediator;

    public CheckEntryAlertsQueryHandler(IApplicationDbContext db, IMediator mediator)
    { _db = db; _mediator = mediator; }

    /// <summary>
    /// ₹ + en-IN grouping + 2dp - the "₹1,50,000.00" that makes an alert message readable.
    /// </summary>
    private static readonly System.Globalization.CultureInfo IN = System.Globalization.CultureInfo.GetCultureInfo("en-IN");
    /// <summary>
    /// This turns an amount into the alert's rupee text. For example, 150000 becomes ₹1,50,000.00.
    /// </summary>
    private static string R(decimal v) => "₹" + v.ToString("N2", IN);

    /// <summary>rate x (1 + gst/100), 2dp - the GST inclusive price; no GST rate counts as 0%.</summary>
    internal static decimal shr(decimal rate, decimal? gst) => Math.Round(rate * (1 + (gst ?? 0) / 100), 2, MidpointRounding.AwayFromZero);

    public async Task<EntryAlertsResult> Handle(CheckEntryAlertsQuery q, CancellationToken ct)
    {
        // An unknown company is a not-found, never a silent "no alerts".
        var company = await _db.Companies.AsNoTracking().FirstOrDefaultAsync(c => c.Id == q.CompanyId, ct)
            ?? throw new NotFoundException("Company", q.CompanyId);
        var s = EntryAlertSettings.For(company);
        // Any Side other than "Purchase", in any casing, runs the sale checks. That includes a
        // null Side.
        var isSale = !string.Equals(q.Side, "Purchase", StringComparison.OrdinalIgnoreCase);
        var alerts = new List<EntryAlert>();

        // Rows with an item only; each keeps its index so an alert points at its line.
        var indexed = (q.Lines ?? Array.Empty<EntryAlertLine>()).Select((l, i) => (l, i)).Where(x => x.l.StockItemId != Guid.Empty).ToList();
        // Distinct keeps the IN list short when several lines carry the same item.
        var itemIds = indexed.Select(x => x.l.StockItemId).Distinct().ToList();

        // The explicit CompanyId keeps the lookup tenant-safe for a forged StockItemId.
        var items = await _db.StockItems.AsNoTracking()
            .Where(i => i.CompanyId == q.CompanyId && itemIds.Contains(i.Id))
            .Select(i => new { i.Id, i.Name, i.Mrp, i.GstRatePercent, i.SalesRate, i.PurchaseRate })
            .ToDictionaryAsync(i => i.Id, ct);

        // One as-of date serves every check: the rate history and the overdue bills.
        var asOf = q.VoucherDate ?? Common.BusinessClock.Today;

        // Posted trades of the entry's items in the given categories, on or before asOf, the
        // editing voucher left out; newest first by (VoucherDate, CreatedAtUtc).
        async Task<List<(Guid StockItemId, decimal rate, DateOnly date, string number, Guid? party, Guid id)>> Trades(params VoucherCategory[] cats)
        {
            var rows = await _db.VoucherItemLines.AsNoTracking()
                .Join(_db.Vouchers.AsNoTracking(), il => il.VoucherId, v => v.Id, (il, v) => new { il, v })
                .Where(h => h.v.CompanyId == q.CompanyId && h.v.Status == VoucherStatus.Posted && h.v.VoucherType != null && cats.Contains(h.v.VoucherType.Category)
                    && itemIds.Contains(h.il.StockItemId) && h.il.Rate > 0 && h.v.VoucherDate <= asOf
                    && (q.EditingVoucherId == null || h.v.Id != q.EditingVoucherId))
                .Select(h => new { h.il.StockItemId, h.il.Rate, h.v.VoucherDate, h.v.VoucherNumber, h.v.PartyLedgerId, h.v.Id, h.v.CreatedAtUtc })
                .ToListAsync(ct);
            // Sorting happens in memory after the fetch. Every later FirstOrDefault relies on this
            // order to pick the newest trade, with same-day trades ranked by creation time.
            return rows.OrderByDescending(r => r.VoucherDate).ThenByDescending(r => r.CreatedAtUtc)
                .Select(r => (r.StockItemId, r.Rate, r.VoucherDate, r.VoucherNumber, r.PartyLedgerId, r.Id))
                .ToList();
        }

        // Of the given vouchers, those with a line on the entry's party ledger - how a voucher
        // without a party of its own is tied to the party.
        async Task<HashSet<Guid>> PartyVouchers(IEnumerable<Guid> voucherIds)
        {
            // With no party on the entry, no voucher can be tied to it, so an empty set comes
            // back.
            if (q.PartyLedgerId is not { } pid) return new HashSet<Guid>();
            var ids = voucherIds.Distinct().ToList();
            return (await _db.VoucherLines.AsNoTracking()
                .Where(vl => ids.Contains(vl.VoucherId) && vl.LedgerId == pid)
                .Select(vl => vl.VoucherId)
                .Distinct()
                .ToListAsync(ct)).ToHashSet();
        }

        if (isSale)
        {
            // Cost base: the item's last purchase. Customer base: the item's last sale or
            // credit note, matched to this customer below.
            var costBase = s.SaleBelowCost
                ? await Trades(VoucherCategory.Purchase)
                : new List<(Guid StockItemId, decimal rate, DateOnly date, string number, Guid? party, Guid id)>();
            // The customer base is fetched only when there is a party, since without one nothing
            // could match it.
            var custBase = s.SaleRateChange && q.PartyLedgerId.HasValue
                ? await Trades(VoucherCategory.Sales, VoucherCategory.CreditNote)
                : new List<(Guid StockItemId, decimal rate, DateOnly date, string number, Guid? party, Guid id)>();
            // Only trades whose voucher has no party of its own need the ledger-line lookup.
            // Trades with a party are matched directly by id.
            var partyVouchers = custBase.Count > 0
                ? await PartyVouchers(custBase.Where(h => !h.party.HasValue).Select(h => h.id))
                : new HashSet<Guid>();

            foreach (var (l, i) in indexed)
            {
                // Lines whose item is not found for this company, or whose rate is 0 or less,
                // produce no alerts.
                if (!items.TryGetValue(l.StockItemId, out var it) || l.Rate <= 0) continue;
                // This is the discounted rate the customer actually pays. For example, 200 at 10%
                // discount gives 180. The cost and MRP checks use it, while the rate-change check
                // compares the undiscounted Rate.
                var eff = l.DiscountPercent > 0 ? l.Rate * (1 - (l.DiscountPercent / 100)) : l.Rate;

                if (s.SaleBelowCost)
                {
                    // When no purchase exists, FirstOrDefault on the tuple list returns the
                    // default tuple, whose rate is 0. That 0 sends the check to the item's
                    // PurchaseRate, and if that is also 0 the check is skipped.
                    var cost = costBase.FirstOrDefault(h => h.StockItemId == l.StockItemId).rate;
                    var ref_ = cost > 0 ? cost : it.PurchaseRate;
                    if (ref_ > 0 && eff < ref_)
                        alerts.Add(new EntryAlert("SaleBelowCost", $"{it.Name}: selling at {R(eff)} is below its cost {R(ref_)} - a loss of {R((ref_ - eff) * l.Quantity)} on this line.", i));
                }
                // The discounted rate plus GST is compared with MRP. For example, 100 at 18% gives
                // 118.00, which alerts against an MRP of 115.
                if (s.SaleAboveMrp && it.Mrp is > 0 && shr(eff, it.GstRatePercent) > it.Mrp.Value)
                    alerts.Add(new EntryAlert("SaleAboveMrp", $"{it.Name}: price with GST {R(shr(eff, it.GstRatePercent))} is above the MRP {R(it.Mrp.Value)} - selling above MRP is not allowed by law.", i));
                // Only with a party: the last trade billed to it, or tied to it through a ledger line.
                if (s.SaleRateChange && q.PartyLedgerId is { } cust)
                {
                    // This takes the newest sale or credit note for this item that is billed to
                    // the customer, or tied to the customer through a ledger line. Trades with
                    // other customers are never compared.
                    var last = custBase.FirstOrDefault(h => h.StockItemId == l.StockItemId
                        && (h.party == cust || (!h.party.HasValue && partyVouchers.Contains(h.id))));
                    if (last.rate > 0 && l.Rate != last.rate)
                    {
                        // The change is measured against the last rate. For example, last 100 and
                        // now 112 gives 12%, and last 100 and now 90 gives 10% down. last.rate > 0
                        // keeps the division safe.
                        var ch = Math.Abs(l.Rate - last.rate) / last.rate * 100;
                        if (ch >= s.SaleRateChangePercent)
                            alerts.Add(new EntryAlert("SaleRateChange", $"{it.Name}: {R(l.Rate)} is {(l.Rate > last.rate ? "up" : "down")} {ch:0.#}% from {R(last.rate)} last billed to this customer ({last.number}, {last.date:dd-MMM-yyyy}).", i));
                    }
                }
                // The DiscountPercent > 0 guard stops a 0% alert level from flagging every
                // undiscounted line.
                if (s.SaleHighDiscount && l.DiscountPercent >= s.SaleHighDiscountPercent && l.DiscountPercent > 0)
                    alerts.Add(new EntryAlert("SaleHighDiscount", $"{it.Name}: discount {l.DiscountPercent:0.##}% is at or above the {s.SaleHighDiscountPercent:0.##}% alert level.", i));
            }

            // The two ledger checks: credit limit first, then overdue bills.
            if (q.PartyLedgerId is { } party && (s.SaleCreditLimit || s.SaleOverdueBills))
            {
                var ledger = await _db.Ledgers.AsNoTracking().Include(l => l.AccountGroup)
                    .FirstOrDefaultAsync(l => l.Id == party && l.CompanyId == q.CompanyId, ct);
                // A missing ledger, which includes one from another company, or a limit of null or
                // 0 skips this check.
                if (ledger != null && s.SaleCreditLimit && ledger.CreditLimit is > 0)
                {
                    var bals = await _db.VoucherLines.AsNoTracking()
                        .Join(_db.Vouchers.AsNoTracking(), vl => vl.VoucherId, v => v.Id, (vl, v) => new { vl, v })
                        .Where(h => h.v.CompanyId == q.CompanyId && h.v.Status == VoucherStatus.Posted && h.vl.LedgerId == party
                            && (q.EditingVoucherId == null || h.v.Id != q.EditingVoucherId))
                        .GroupBy(h => 1, h => h.vl).Select(g => new { Dr = g.Sum(x => x.Side == BalanceType.Debit ? x.Amount : 0), Cr = g.Sum(x => x.Side == BalanceType.Credit ? x.Amount : 0) })
                        .FirstOrDefaultAsync(ct);
                    // The opening balance is signed so that a debit means the customer owes. For
                    // example, an opening Cr 5,000 with posted Dr 20,000 and Cr 8,000 gives owed
                    // 7,000. With no posted lines, bals is null and only the opening counts.
                    var owed = (ledger.OpeningBalanceType == BalanceType.Debit ? ledger.OpeningBalance : -ledger.OpeningBalance) + (bals?.Dr ?? 0) - (bals?.Cr ?? 0);
                    // A negative BillAmount is clamped to 0, so it never lowers the total. The
                    // message shows a customer in credit as owing ₹0.00 while withBill still uses
                    // the true negative figure.
                    var withBill = owed + Math.Max(0, q.BillAmount);
                    if (withBill > ledger.CreditLimit.Value)
                        alerts.Add(new EntryAlert("SaleCreditLimit", $"{ledger.Name} owes {R(Math.Max(0, owed))}; with this bill {R(withBill)} - over the credit limit {R(ledger.CreditLimit.Value)} by {R(withBill - ledger.CreditLimit.Value)}.", null));
                }
                if (ledger != null && s.SaleOverdueBills)
                {
                    // Pending bills are read as of the entry date, so an old voucher is judged by
                    // what was overdue then.
                    var pending = await _mediator.Send(new Ledgers.Queries.GetLedgerPendingBillsQuery(q.CompanyId, party, asOf), ct);
                    // Only bills still owed by the customer (debit pending) count. OverdueDays
                    // must be strictly more than the setting, so a bill exactly at the limit is
                    // not flagged.
                    var overdue = pending.Where(b => b.OverdueDays > s.SaleOverdueDays && b.PendingBalanceType == BalanceType.Debit).ToList();
                    if (overdue.Count > 0)
                        alerts.Add(new EntryAlert("SaleOverdueBills", $"{ledger.Name} has {overdue.Count} bill(s) overdue by more than {s.SaleOverdueDays} days - {R(overdue.Sum(b => b.PendingAmount))} (oldest {overdue.Max(b => b.OverdueDays)} days).", null));
                }
            }
        }
        else
        {
            // The item's purchases, newest first - for this supplier's last rate and for the
            // last rate from anyone else.
            var purchases = s.PurchaseRateChange || s.PurchaseCheaperElsewhere
                ? await Trades(VoucherCategory.Purchase)
                : new List<(Guid StockItemId, decimal rate, DateOnly date, string number, Guid? party, Guid id)>();
            // The cheaper-elsewhere check does not look at ledger lines, so the lookup runs only
            // for the rate-change check.
            var partyVouchers = s.PurchaseRateChange
                ? await PartyVouchers(purchases.Where(h => !h.party.HasValue).Select(h => h.id))
                : new HashSet<Guid>();

            foreach (var (l, i) in indexed)
            {
                if (!items.TryGetValue(l.StockItemId, out var it) || l.Rate <= 0) continue;
                if (s.PurchaseRateChange && q.PartyLedgerId is { } sup)
                {
                    var last = purchases.FirstOrDefault(h => h.StockItemId == l.StockItemId
                        && (h.party == sup || (!h.party.HasValue && partyVouchers.Contains(h.id))));
                    if (last.rate > 0 && l.Rate != last.rate)
                    {
                        var ch = Math.Abs(l.Rate - last.rate) / last.rate * 100;
                        if (ch >= s.PurchaseRateChangePercent)
                            alerts.Add(new EntryAlert("PurchaseRateChange", $"{it.Name}: {R(l.Rate)} is {(l.Rate > last.rate ? "up" : "down")} {ch:0.#}% from {R(last.rate)} last bought from this supplier ({last.number}, {last.date:dd-MMM-yyyy}).", i));
                    }
                }
                if (s.PurchaseCheaperElsewhere)
                {
                    // This takes the newest purchase of the item from any other party, not the
                    // lowest rate. Vouchers without a PartyLedgerId count as "other" here even
                    // when a ledger line ties them to this supplier. With no party on the entry,
                    // every purchase qualifies.
                    var cheaper = purchases.FirstOrDefault(h => h.StockItemId == l.StockItemId
                        && (q.PartyLedgerId == null || h.party != q.PartyLedgerId));
                    // The alert fires only when this rate is higher by at least the percent. For
                    // example, 110 against 100 is 10%.
                    if (cheaper.rate > 0 && l.Rate > cheaper.rate && (l.Rate - cheaper.rate) / cheaper.rate * 100 >= s.PurchaseCheaperElsewherePercent)
                        alerts.Add(new EntryAlert("PurchaseCheaperElsewhere", $"{it.Name}: bought for {R(cheaper.rate)} on {cheaper.date:dd-MMM-yyyy} ({cheaper.number}) - this rate {R(l.Rate)} is {(l.Rate - cheaper.rate) / cheaper.rate * 100:0.#}% higher.", i));
                }
                // The purchase side uses the entered rate as is, since discount plays no part on
                // this side.
                if (s.PurchaseAboveMrp && it.Mrp is > 0 && shr(l.Rate, it.GstRatePercent) > it.Mrp.Value)
                    alerts.Add(new EntryAlert("PurchaseAboveMrp", $"{it.Name}: cost with GST {R(shr(l.Rate, it.GstRatePercent))} is above the MRP {R(it.Mrp.Value)}.", i));
                if (s.PurchaseLowMargin && it.SalesRate > 0)
                {
                    // Margin is taken on the selling rate. For example, selling at 120 and costing
                    // 100 gives 16.67%. A cost above the selling rate gives a negative margin,
                    // which always falls below a non-negative threshold and gets the second
                    // wording.
                    var margin = (it.SalesRate - l.Rate) / it.SalesRate * 100;
                    if (margin < s.PurchaseLowMarginPercent)
                        alerts.Add(new EntryAlert("PurchaseLowMargin", it.SalesRate > l.Rate ? $"{it.Name}: the selling rate {R(it.SalesRate)} leaves only {margin:0.#}% margin over this cost {R(l.Rate)}." : $"{it.Name}: the selling rate {R(it.SalesRate)} is not above this cost {R(l.Rate)} - update the selling rate.", i));
                }
            }

            // The one page-level cross-item check.
            if (s.PurchaseDuplicateBill && q.PartyLedgerId is { } dSup && !string.IsNullOrWhiteSpace(q.SupplierBillNumber))
            {
                // The bill number is trimmed before matching, so stray spaces typed on the screen
                // do not hide a duplicate.
                var bill = q.SupplierBillNumber.Trim();
                // Any status except Canceled counts here, so unposted vouchers are caught too. The
                // rate checks, by contrast, read only Posted vouchers.
                var dup = await _db.Vouchers.AsNoTracking()
                    .Where(v => v.CompanyId == q.CompanyId && v.Status != VoucherStatus.Cancelled && v.VoucherType != null && v.VoucherType.Category == VoucherCategory.Purchase
                        && v.ReferenceNumber == bill && (q.EditingVoucherId == null || v.Id != q.EditingVoucherId)
                        && (v.PartyLedgerId == dSup || _db.VoucherLines.Any(vl => vl.VoucherId == v.Id && vl.LedgerId == dSup)))
                    .Select(v => new { v.VoucherNumber, v.VoucherDate })
                    .FirstOrDefaultAsync(ct);
                if (dup != null)
                    alerts.Add(new EntryAlert("PurchaseDuplicateBill", $"Supplier bill {bill} is already entered for this supplier ({dup.VoucherNumber}, {dup.VoucherDate:dd-MMM-yyyy}).", null));
            }
        }

        return new EntryAlertsResult(alerts);
    }
}
