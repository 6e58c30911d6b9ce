/*
 * Turns the posted vouchers of one company and date range into one flat, name-keyed row per stock
 * item line, with a report fill in mind. It first loads the item lines together with their voucher
 * header fields, capped at the source row limit. It then looks up the stock items those lines use.
 * For vouchers with no header party, it picks a party from their ledger lines and loads each
 * party's ledger details in batches. A final pass merges all of this into rows that carry discount
 * and GST tax figures.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Queries;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Designer.Reports;

/// <summary>
/// One source's data for a report. Rows are name-keyed maps (the Fill shape), every
/// area key optional. A report over a source's row cap fails LOUDLY rather than
/// silently truncating.
/// </summary>
public sealed partial class ReportSourceData
{
    /// <summary>
    /// Rows come out ordered by voucher date, then voucher number. A range with no posted item
    /// lines yields an empty list.
    /// </summary>
    public async Task<List<Dictionary<string, object?>>> VoucherItemsAsync(Guid companyId,
        DateOnly fromDate, DateOnly toDate, CancellationToken ct)
    {
        // Fetching one row past MaxSourceRows shows an overflow without counting every line. With
        // a cap of 1000, up to 1001 rows are read, and getting 1001 raises the exception below
        // instead of a cut-off report.
        var lines = await _db.VoucherItemLines.AsNoTracking()
            .Join(_db.Vouchers.AsNoTracking(), i => i.VoucherId, v => v.Id, (i, v) => new { i, v })
            .Where(x => x.v.CompanyId == companyId
                && x.v.Status == VoucherStatus.Posted
                && x.v.VoucherDate >= fromDate && x.v.VoucherDate <= toDate)
            .OrderBy(x => x.v.VoucherDate).ThenBy(x => x.v.VoucherNumber)
            .Select(x => new
            {
                x.v.Id, x.v.VoucherDate, x.v.VoucherNumber,
                Type = x.v.VoucherType != null ? x.v.VoucherType.Name : null,
                Category = x.v.VoucherType != null ? x.v.VoucherType.Category : (VoucherCategory?)null,
                x.v.PartyLedgerId, x.v.BuyerName, x.v.BuyerState, x.v.BuyerGstin,
                x.v.ReferenceNumber, x.i.StockItemId, x.i.Quantity, x.i.Rate,
                x.i.Amount, x.i.IsInward, LineNarration = x.i.Narration,
            }).Take(MaxSourceRows + 1).ToListAsync(ct);
        if (lines.Count > MaxSourceRows)
        {
            throw new ReportDesignException(
                "The period has too many item lines for one report - choose a shorter period.");
        }

        // Stock items are keyed by id for lookup in the row loop. An item line whose stock item is
        // not found for this company simply leaves every item column null.
        var itemIds = lines.Select(l => l.StockItemId).Distinct().ToList();
        var items = await _db.StockItems.AsNoTracking()
            .Where(s => s.CompanyId == companyId && itemIds.Contains(s.Id))
            .Select(s => new { s.Id, s.Name, s.PartNumber, s.HsnCode, s.GstRatePercent, s.Mrp, s.SalesRate, s.PurchaseRate,
                Category = s.Category, Unit = s.Unit != null ? s.Unit.Symbol : null,
                Group = s.ItemGroup != null ? s.ItemGroup.Name : null,
                StockCategory = s.StockCategory != null ? s.StockCategory.Name : null })
            .ToDictionaryAsync(s => s.Id, ct);

        // vouchers without a header party derive one from their ledger lines
        var partyLines = await _db.VoucherLines.AsNoTracking()
            .Join(_db.Vouchers.AsNoTracking(), l => l.VoucherId, v => v.Id, (l, v) => new { l, v })
            .Where(x => x.v.CompanyId == companyId
                && x.v.Status == VoucherStatus.Posted
                && x.v.VoucherDate >= fromDate && x.v.VoucherDate <= toDate
                && x.v.PartyLedgerId == null
                && x.v.ItemLines.Any())
            .Select(x => new { x.l.VoucherId, x.l.LedgerId, x.l.Amount })
            .ToListAsync(ct);
        // Keeps only those ledger ids, out of the ones on the headerless vouchers, that the helper
        // returns as party ledgers.
        var partySet = await PartyLedgers.PartyLedgerIdsAsync(_db, companyId,
            partyLines.Select(u => u.LedgerId).Distinct().ToList(), ct);
        // For each headerless voucher, the first of its ledger lines that hits a party ledger
        // gives the derived party. It is null when none does.
        var derived = partyLines.GroupBy(u => u.VoucherId)
            .ToDictionary(g => g.Key, g => g.Where(u => partySet.Contains(u.LedgerId)).Select(u => (Guid?)u.LedgerId).FirstOrDefault());
        // the voucher header party outranks the derived party (mirrors voucher-register)
        Guid? PartyOf(Guid voucherId, Guid? headerParty) =>
            headerParty ?? (derived.TryGetValue(voucherId, out var d) ? d : null);
        // The distinct parties actually used by the loaded lines, whether taken from the header or
        // derived, are the only ledgers fetched below.
        var partyIds = lines.Select(l => PartyOf(l.Id, l.PartyLedgerId)).Where(p => p.HasValue).Select(p => p!.Value).Distinct().ToList();
        var masters = await SalesPeople.LoadAsync(_db, companyId, ct);
        var info = new Dictionary<Guid, PartyInfo>();
        // Batching keeps each id list sent in the Contains query to at most 2000 entries. For
        // example, 4500 parties become three queries of 2000, 2000 and 500 ids.
        foreach (var batch in partyIds.Chunk(2000))
        {
            var ids = batch.ToList();
            foreach (var l in await _db.Ledgers.AsNoTracking()
                .Where(l => l.CompanyId == companyId && ids.Contains(l.Id))
                .Select(l => new { l.Id, l.Name, l.Gstin, l.State,
                    l.AssignedExecutiveId, l.AssignedExecutive, l.RouteId, l.CreditPeriodDays })
                .ToListAsync(ct))
            {
                // Salesman and route names are resolved through the preloaded masters from the
                // ledger's assigned executive and route fields.
                var (salesman, route) = masters.SalesmanAndRoute(l.AssignedExecutiveId, l.AssignedExecutive, l.RouteId);
                info[l.Id] = new PartyInfo(l.Name, l.Gstin, l.State, null, salesman, route, l.CreditPeriodDays);
            }
        }

        var rows = new List<Dictionary<string, object?>>(lines.Count);
        foreach (var line in lines)
        {
            items.TryGetValue(line.StockItemId, out var stock);
            var hasParty = info.TryGetValue(PartyOf(line.Id, line.PartyLedgerId) ?? Guid.Empty, out var pi);
            var gstPercent = stock?.GstRatePercent ?? 0m;
            // Tax is rounded to paise with midpoints away from zero. An amount of 2.50 at 5% gives
            // 0.125, which becomes 0.13. A line with no stock item is taxed at 0%.
            var tax = Math.Round(line.Amount * gstPercent / 100m, 2, MidpointRounding.AwayFromZero);
            var row = Row();
            AddPeriod(row, line.VoucherDate);
            row["Number"] = line.VoucherNumber;
            row["Type"] = line.Type;
            row["Category"] = line.Category?.ToString();
            // The gross, discount percent, discount and net rate computed here fill the four
            // discount columns further down.
            var discount = LineDiscount.Of(line.Quantity, line.Rate, line.Amount);
            row["Reference"] = line.ReferenceNumber;
            // Buyer name, GSTIN and state typed on the voucher win over the party ledger's. A
            // blank or whitespace value falls through to the party, or to null when there is none.
            row["Party"] = !string.IsNullOrWhiteSpace(line.BuyerName) ? line.BuyerName : (hasParty ? pi!.Name : null);
            row["PartyGSTIN"] = !string.IsNullOrWhiteSpace(line.BuyerGstin) ? line.BuyerGstin : (hasParty ? pi!.Gstin : null);
            row["PartyState"] = !string.IsNullOrWhiteSpace(line.BuyerState) ? line.BuyerState : (hasParty ? pi!.State : null);
            row["Salesman"] = hasParty ? pi!.Salesman : null;
            row["Route"] = hasParty ? pi!.Route : null;
            // A line counts as free only when it moves a nonzero quantity at zero rate and zero
            // amount.
            row["IsFree"] = line.Rate == 0m && line.Amount == 0m && line.Quantity != 0m ? "Yes" : "No";
            row["LineNarration"] = line.LineNarration;
            row["Gross"] = discount.Gross;
            row["DiscountPercent"] = discount.Percent;
            row["Discount"] = discount.Discount;
            row["NetRate"] = discount.NetRate;
            row["Item"] = stock?.Name;
            row["ItemCode"] = stock?.PartNumber;
            row["ItemGroup"] = stock?.Group;
            // The stock category name is preferred, and the item's own Category is the fallback.
            row["ItemCategory"] = stock?.StockCategory ?? stock?.Category;
            row["HSN"] = stock?.HsnCode;
            row["Unit"] = stock?.Unit;
            row["Direction"] = line.IsInward ? "Inward" : "Outward";
            row["Qty"] = line.Quantity;
            row["Rate"] = line.Rate;
            row["Amount"] = line.Amount;
            row["GSTPercent"] = gstPercent;
            row["Tax"] = tax;
            // The rounded tax is added here, so 2.50 plus 0.13 gives 2.63.
            row["AmountWithTax"] = line.Amount + tax;
            row["MRP"] = stock?.Mrp;
            row["SalesRate"] = stock?.SalesRate;
            row["PurchaseRate"] = stock?.PurchaseRate;
            rows.Add(row);
        }

        return rows;
    }
}
