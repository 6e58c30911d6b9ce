/*
 * Builds one flat report row per posted voucher of a company within an inclusive date range, keyed
 * by field name for a template's bands. Voucher headers, ledger lines and item lines are loaded as
 * three set queries with the same filter, then grouped by voucher id. Each voucher's party ledger
 * is resolved once: the header's own party ledger, or else the first line ledger that counts as a
 * party. Those parties' masters are then loaded in batches. The loop derives tax, discount and
 * total figures per voucher from these in-memory lookups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BranoRel.Application.Features.Ledgers.Commands;
using BranoRel.Application.Features.Reports.Queries;
using BranoRel.Application.Features.Vouchers.Queries;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Designer.Reports;

/// <summary>
/// Flattens the live registers into report rows, so a template's bands repeat over them.
/// </summary>
public sealed partial class ReportSourceData
{
    /// <summary>Voucher headers with their flat summary fields and the buyer's masters resolved once, in a few set queries.</summary>
    public async Task<List<Dictionary<string, object?>>> VouchersAsync(
        Guid companyId, DateOnly fromDate, DateOnly toDate, CancellationToken ct)
    {
        // Fetching one row past MaxSourceRows lets the next check detect an oversized period
        // without a separate count query. The date-then-number ordering is the order the rows are
        // returned in.
        var headers = await _db.Vouchers.AsNoTracking().Where(v => v.CompanyId == companyId
            && v.Status == VoucherStatus.Posted
            && v.VoucherDate >= fromDate
            && v.VoucherDate <= toDate)
            .OrderBy(v => v.VoucherDate).ThenBy(v => v.VoucherNumber)
            .Select(v => new
            {
                v.Id,
                v.VoucherDate,
                v.VoucherNumber,
                Type = v.VoucherType != null ? v.VoucherType.Name : null,
                Category = v.VoucherType != null ? v.VoucherType.Category : (VoucherCategory?)null,
                v.ReferenceNumber,
                v.Narration,
                v.PartyLedgerId,
                v.BuyerName,
                v.BuyerGstin,
                v.BuyerState,
                v.CashierName,
                Vehicle = v.VehicleNumber ?? v.DeliveryVehicleNumber
            })
            .Take(MaxSourceRows + 1)
            .ToListAsync(ct);
        // The period is rejected rather than truncated. Because of this, the unlimited line and
        // item queries below always cover exactly the vouchers in headers.
        if (headers.Count > MaxSourceRows)
            throw new ReportDesignException("The period has too many vouchers for one report - choose a shorter period.");

        // Repeats the header filter through a join so that only lines of the same posted vouchers
        // are loaded. A line without a loaded ledger gets an empty name, so none of the name-based
        // tax, duty or round-off tests below match it.
        var lines = await _db.VoucherLines.AsNoTracking()
            .Join(_db.Vouchers.AsNoTracking(), l => l.VoucherId, v => v.Id, (l, v) => new { l, v })
            .Where(x => x.v.CompanyId == companyId
                && x.v.Status == VoucherStatus.Posted
                && x.v.VoucherDate >= fromDate
                && x.v.VoucherDate <= toDate)
            .Select(x => new
            {
                x.l.VoucherId,
                x.l.LedgerId,
                LedgerName = x.l.Ledger != null ? x.l.Ledger.Name : "",
                x.l.Side,
                x.l.Amount
            })
            .ToListAsync(ct);

        // Only quantity, rate and amount are kept, because the per-item gross and discount are
        // rebuilt from them later.
        var items = await _db.VoucherItemLines.AsNoTracking()
            .Join(_db.Vouchers.AsNoTracking(), i => i.VoucherId, v => v.Id, (i, v) => new { i, v })
            .Where(x => x.v.CompanyId == companyId
                && x.v.Status == VoucherStatus.Posted
                && x.v.VoucherDate >= fromDate
                && x.v.VoucherDate <= toDate)
            .Select(x => new { x.i.VoucherId, x.i.Quantity, x.i.Rate, x.i.Amount })
            .ToListAsync(ct);

        // The masters and sales people are loaded once for the whole call and are reused for every
        // voucher in the loop.
        var m = await GetVoucherRegisterQueryHandler.RegisterMasters.LoadAsync(_db, companyId, ct);
        var people = await SalesPeople.LoadAsync(_db, companyId, ct);
        var groupNames = await _db.AccountGroups.AsNoTracking()
            .Where(g => g.CompanyId == companyId)
            .ToDictionaryAsync(g => g.Id, g => g.Name, ct);
        // Indexing a lookup with an absent key yields an empty sequence, so a voucher without
        // lines simply sums to zero below.
        var linesBy = lines.ToLookup(l => l.VoucherId);

        // Salesman / route follow the buyer's own master.
        var partyLedgerSet = await PartyLedgers.PartyLedgerIdsAsync(_db, companyId,
            headers.Where(h => !h.PartyLedgerId.HasValue)
                .SelectMany(h => linesBy[h.Id].Select(l => l.LedgerId))
                .Distinct().ToList(), ct);
        // A party ledger on the header wins. Otherwise the first line ledger found in
        // partyLedgerSet is used, in the order the lines query returned them. The result is null
        // when neither exists.
        var partyOf = headers.ToDictionary(h => h.Id, h => h.PartyLedgerId
            ?? linesBy[h.Id].Where(l => partyLedgerSet.Contains(l.LedgerId)).Select(l => (Guid?)l.LedgerId).FirstOrDefault());
        var partyIds = partyOf.Values.Where(p => p.HasValue).Select(p => p!.Value).Distinct().ToList();
        var partyInfo = new Dictionary<Guid, PartyInfo>();
        // Batches of 2000 ids keep the list behind each Contains translation bounded.
        foreach (var chunk in partyIds.Chunk(2000))
        {
            var ids = chunk.ToList();
            var parties = await _db.Ledgers.AsNoTracking().Where(l => l.CompanyId == companyId && ids.Contains(l.Id))
                .Select(l => new { l.Id, l.Name, l.Gstin, l.State, l.AccountGroupId, l.AssignedExecutiveId, l.AssignedExecutive, l.RouteId, l.CreditPeriodDays })
                .ToListAsync(ct);
            foreach (var l in parties)
            {
                // The salesman and route come from the party ledger's own executive and route
                // fields, resolved through the preloaded people.
                var (salesman, route) = people.SalesmanAndRoute(l.AssignedExecutiveId, l.AssignedExecutive, l.RouteId);
                // GetValueOrDefault leaves Group null when the ledger's account group is not among
                // the company's groups.
                partyInfo[l.Id] = new PartyInfo(l.Name, l.Gstin, l.State,
                    groupNames.GetValueOrDefault(l.AccountGroupId), salesman, route, l.CreditPeriodDays);
            }
        }

        var itemsBy = items.ToLookup(i => i.VoucherId);

        var rows = new List<Dictionary<string, object?>>(headers.Count);
        foreach (var h in headers)
        {
            // Materialized once because the voucher's lines are enumerated many times below.
            var ledgers = linesBy[h.Id].ToList();

            // Nets ledgers of one head: output ledgers count credit as positive, input ledgers
            // count debit as positive. The absolute value of output minus input is returned. For
            // example, output credit 90 with input debit 30 gives 60. A head ledger whose name
            // contains neither word is ignored.
            decimal Tax(GstLedgerNames.Head head) =>
                Math.Abs(
                    ledgers.Where(l => GstLedgerNames.Classify(l.LedgerName) == head && l.LedgerName.Contains("output", StringComparison.OrdinalIgnoreCase))
                         .Sum(l => l.Side == BalanceType.Credit ? l.Amount : -l.Amount)
                    - ledgers.Where(l => GstLedgerNames.Classify(l.LedgerName) == head && l.LedgerName.Contains("input", StringComparison.OrdinalIgnoreCase))
                         .Sum(l => l.Side == BalanceType.Debit ? l.Amount : -l.Amount));

            var cgst = Tax(GstLedgerNames.Head.Central);
            var sgst = Tax(GstLedgerNames.Head.State);
            var igst = Tax(GstLedgerNames.Head.Integrated);
            var cess = Tax(GstLedgerNames.Head.Combined);
            var debit = ledgers.Where(l => l.Side == BalanceType.Debit).Sum(l => l.Amount);
            var credit = ledgers.Where(l => l.Side == BalanceType.Credit).Sum(l => l.Amount);
            var partyId = partyOf[h.Id];
            // Sums every line on the party ledger regardless of side.
            var partyAmount = partyId is { } pid
                ? ledgers.Where(l => l.LedgerId == pid).Sum(l => l.Amount)
                : 0m;
            // With no party, Guid.Empty is looked up and party stays default, which is why each
            // party field below is guarded by hasParty.
            var hasParty = partyInfo.TryGetValue(partyId ?? Guid.Empty, out var party);
            var irows = itemsBy[h.Id].ToList();
            // Falls back to Debit when the voucher has no type or its category yields no party
            // side.
            var partySide = h.Category is { } category
                ? VoucherParticulars.PartySide(category) ?? BalanceType.Debit
                : BalanceType.Debit;

            // The items decide the gross / item-discount / taxable figures rather than summing the
            // book ledgers, so a discount credited through "Discount on Sales" or a rounding ledger
            // cannot land in Gross.
            var split = m.Split(
                ledgers.Select(l => (l.LedgerId, l.LedgerName, l.Side, l.Amount)), partySide);
            // Cess and TDS / TCS ledgers are duties of their own: their amounts off the bill side.
            decimal Duty(params string[] words) => ledgers
                .Where(l => l.Side != partySide && words.Any(w => l.LedgerName.Contains(w, StringComparison.OrdinalIgnoreCase)))
                .Sum(l => l.Amount);
            // Duty sums lines on the side opposite the party whose name contains any of the words,
            // ignoring case. For example, a "TCS Payable" credit of 10 on a debit-side bill adds
            // 10.
            var splitCess = Duty("cess");
            var splitTdsTcs = Duty("tds", "tcs");

            // Each item's gross and discount come from its quantity, rate and amount, not from the
            // books.
            var iwork = irows.Select(i => LineDiscount.Of(i.Quantity, i.Rate, i.Amount)).ToList();
            var itemDiscount = iwork.Sum(d => d.Discount);

            var row = Row();
            AddPeriod(row, h.VoucherDate);
            row["Number"] = h.VoucherNumber;
            row["Type"] = h.Type;
            row["Category"] = h.Category?.ToString();
            row["Reference"] = h.ReferenceNumber;
            row["Narration"] = h.Narration;
            // Non-blank buyer details typed on the voucher take precedence over the party master.
            // The same applies to GSTIN and state.
            row["Party"] = !string.IsNullOrWhiteSpace(h.BuyerName) ? h.BuyerName
                : hasParty ? party.Name : null;
            row["PartyGSTIN"] = !string.IsNullOrWhiteSpace(h.BuyerGstin) ? h.BuyerGstin
                : hasParty ? party.Gstin : null;
            row["PartyState"] = !string.IsNullOrWhiteSpace(h.BuyerState) ? h.BuyerState
                : hasParty ? party.State : null;
            // Only a positive IGST figure marks the voucher as interstate.
            row["Interstate"] = igst > 0 ? "Yes" : "No";
            row["PartyGroup"] = hasParty ? party.Group : null;
            row["Salesman"] = hasParty ? party.Salesman : null;
            row["Route"] = hasParty ? party.Route : null;
            row["CreditDays"] = hasParty && party.CreditDays is { } creditDays
                ? (decimal)creditDays : null;
            // A due date is produced only for a positive credit period; zero or missing days leave
            // it null.
            row["DueDate"] = hasParty && party.CreditDays is { } days && days > 0
                ? h.VoucherDate.AddDays(days) : null;
            row["Cashier"] = string.IsNullOrWhiteSpace(h.CashierName) ? null : h.CashierName;
            row["Vehicle"] = string.IsNullOrWhiteSpace(h.Vehicle) ? null : h.Vehicle;
            // The count is cast so that numeric fields share the decimal type.
            row["Items"] = (decimal)irows.Count;
            row["Qty"] = irows.Sum(i => i.Quantity);
            row["Gross"] = iwork.Sum(d => d.Gross);
            row["ItemDiscount"] = itemDiscount;
            // Rounded to two places away from zero, so 12.345 becomes 12.35. The same rounded
            // value feeds Discount.
            row["BillDiscount"] = Math.Round(split.Discount, 2, MidpointRounding.AwayFromZero);
            row["Discount"] = itemDiscount + Math.Round(split.Discount, 2, MidpointRounding.AwayFromZero);
            // Taxable is the sum of item amounts, so it stays consistent with Gross minus
            // ItemDiscount.
            row["Taxable"] = irows.Sum(i => i.Amount);
            row["CGST"] = cgst;
            row["SGST"] = sgst;
            row["IGST"] = igst;
            row["Cess"] = Math.Round(splitCess, 2, MidpointRounding.AwayFromZero);
            // The total tax adds the Combined head, netted by name, and the rounded off-side cess
            // duty.
            row["Tax"] = cgst + sgst + igst + cess + Math.Round(splitCess, 2, MidpointRounding.AwayFromZero);
            row["OtherCharges"] = Math.Round(split.Other, 2, MidpointRounding.AwayFromZero);
            row["TdsTcs"] = Math.Round(splitTdsTcs, 2, MidpointRounding.AwayFromZero);
            // Nets ledgers with "round" in their name, credit as positive and debit as negative. A
            // 0.40 debit round-off therefore gives -0.40.
            row["RoundOff"] = ledgers
                .Where(l => l.LedgerName.Contains("round", StringComparison.OrdinalIgnoreCase))
                .Sum(l => l.Side == BalanceType.Credit ? l.Amount : -l.Amount);
            // The party's own total is used when positive. Otherwise the larger side total is
            // used: lines with debit 1180 and credit 1180 give 1180.
            row["Amount"] = partyAmount > 0 ? partyAmount : Math.Max(debit, credit);
            rows.Add(row);
        }
        // Rows come back in header order, by date and then by number.
        return rows;
    }
}
