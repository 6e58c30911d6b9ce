/*
 * Turns a company's vouchers into one Tally "Import Data" XML envelope. The method first resolves
 * the Tally company name and builds a filtered voucher query. It then loads the voucher headers,
 * sorted by date and number, and fetches their ledger lines and item lines in batches of 2000 ids.
 * Ledger and stock-item names come from lookup maps. Each voucher becomes one TALLYMESSAGE:
 * stock-type vouchers are written as inward and outward inventory entries, the rest as ledger
 * entries. In the ledger case, items are spread over the non-party lines by the allocation
 * helpers, which read per-voucher state held in a VoucherExportContext.
 */
using System.Globalization;
using System.Text;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Constants;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Infrastructure.Services;

/// <summary>
/// Exports data to Tally Prime XML format for import into Tally.
/// </summary>
public partial class TallyXmlExportService : ITallyXmlExportService
{
    /// <summary>
    /// Explicit voucherIds take precedence: they bypass the Posted-only, Tally-import and date
    /// filters, though company, cancellation, branch-scope and withoutInventory filters still
    /// apply. Without ids, modifiedSince replaces the fromDate/toDate range. An empty voucherIds
    /// list behaves like null. When nothing matches, the result is a short envelope with an empty
    /// REQUESTDATA block.
    /// </summary>
    public async Task<string> GenerateVouchersXmlAsync(
        Guid companyId,
        DateTime? fromDate = null,
        DateTime? toDate = null,
        IReadOnlyList<Guid>? voucherIds = null,
        bool withoutInventory = false,
        DateTimeOffset? modifiedSince = null,
        bool includeTallyImported = false,
        CancellationToken ct = default,
        TallyExportScope? scope = null)
    {
        // The company row may be missing. It is read only as the last-but-one fallback for the
        // company name.
        var company = await _db.Companies
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == companyId, ct);

        var tallyConfig = await _db.TallySyncConfigurations
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.CompanyId == companyId, ct);

        // Name precedence is the scope's name, then the sync configuration's name, then the
        // company's own name, then the literal "Company". Whitespace-only values are skipped. For
        // example, a scope name of "  North Traders " is used as "North Traders" whatever the
        // configuration holds.
        string tallyCompanyName = !string.IsNullOrWhiteSpace(scope?.TallyCompanyName)
            ? scope!.TallyCompanyName!.Trim()
            : (!string.IsNullOrWhiteSpace(tallyConfig?.TallyCompanyName)
                ? tallyConfig!.TallyCompanyName.Trim()
                : (company?.Name ?? "Company"));

        // Fetch the company's non-cancelled vouchers
        var vouchersQuery = _db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == companyId && v.Status != VoucherStatus.Cancelled);
        
        // In ledger-only mode, a voucher must own at least one ledger line, so vouchers that hold
        // only items are dropped already at the query stage.
        if (withoutInventory)
        {
            vouchersQuery = vouchersQuery.Where(v => v.Lines.Any());
        }

        var scopeBranches = scope?.BranchIds;
        // Branch narrowing applies only when the scope lists at least one branch. A null scope or
        // an empty branch list exports every branch.
        if (scopeBranches is { Count: > 0 })
        {
            // Materialised into a list so that the Contains calls below run against a fixed
            // in-memory list.
            var branchIdList = scopeBranches.ToList();
            // Vouchers with no BranchId are treated as headquarters vouchers. They are included
            // only when the company's headquarters branch id is among the requested branches. If
            // no headquarters branch exists, they are excluded.
            var hqBranchId = await _db.Branches
                .AsNoTracking()
                .Where(b => b.CompanyId == companyId && b.IsHeadquarters)
                .Select(b => (Guid?)b.Id)
                .FirstOrDefaultAsync(ct);
            // For example, with requested branches {B1, HQ}, vouchers on B1, vouchers on HQ and
            // vouchers with a null branch are all kept. With {B1} alone, the null-branch vouchers
            // are left out.
            var withHq = hqBranchId is { } hq && branchIdList.Contains(hq);
            vouchersQuery = vouchersQuery.Where(v =>
                (v.BranchId != null && branchIdList.Contains(v.BranchId.Value))
                || (withHq && v.BranchId == null));
        }

        if (voucherIds?.Count > 0)
        {
            // Phase-1 selection is always authoritative: only export what's asked.
            vouchersQuery = vouchersQuery.Where(v => voucherIds.Contains(v.Id));
        }
        else
        {
            if (!includeTallyImported)
            {
                // Drops vouchers created by the Tally import system user. It also drops vouchers
                // that have neither a creating user nor a branch.
                vouchersQuery = vouchersQuery.Where(v =>
                    v.CreatedByUserId != SystemUsers.TallyImportUserId
                    && (v.CreatedByUserId != null || v.BranchId != null));
            }
            // Without explicit ids, only Posted vouchers are exported. Drafts and other
            // non-cancelled states are included only when they are asked for by id.
            vouchersQuery = vouchersQuery.Where(v => v.Status == VoucherStatus.Posted);
            if (modifiedSince.HasValue)
            {
                // Incremental sync: match any voucher created or edited after the watermark.
                var since = modifiedSince.Value;
                // A voucher qualifies if either timestamp is at or after the watermark. A voucher
                // created before the watermark is still picked up when its LastModifiedAtUtc falls
                // after it.
                vouchersQuery = vouchersQuery.Where(v =>
                    v.CreatedAtUtc >= since ||
                    (v.LastModifiedAtUtc != null && v.LastModifiedAtUtc >= since));
            }
            else
            {
                if (fromDate.HasValue)
                {
                    // Only the date part is kept, and both bounds are inclusive. A fromDate at
                    // 18:30 still takes in every voucher dated that whole day.
                    var fDate = DateOnly.FromDateTime(fromDate.Value);
                    vouchersQuery = vouchersQuery.Where(v => v.VoucherDate >= fDate);
                }
                if (toDate.HasValue)
                {
                    var tDate = DateOnly.FromDateTime(toDate.Value);
                    vouchersQuery = vouchersQuery.Where(v => v.VoucherDate <= tDate);
                }
            }
        }

        // Only header fields are projected. A voucher with no voucher type is given the name
        // "Journal". Sorting by date and then number sets the order in which vouchers appear in
        // the XML.
        var voucherData = await vouchersQuery
            .Select(v => new
            {
                v.Id,
                v.VoucherDate,
                v.VoucherNumber,
                v.ReferenceNumber,
                v.Narration,
                v.Irn,
                v.IrnAckNo,
                v.IrnAckDate,
                v.IrnQrCode,
                v.ApplicableDate,
                VoucherTypeName = v.VoucherType != null ? v.VoucherType.Name : "Journal"
            })
            .OrderBy(v => v.VoucherDate)
            .ThenBy(v => v.VoucherNumber)
            .ToListAsync(ct);

        // Nothing matched, so the same header and company are returned with an empty REQUESTDATA,
        // with no per-voucher processing or further queries.
        if (voucherData.Count == 0)
        {
            return $"<ENVELOPE><HEADER><TALLYREQUEST>Import Data</TALLYREQUEST></HEADER><BODY><IMPORTDATA><REQUESTDESC><REPORTNAME>Vouchers</REPORTNAME><STATICVARIABLES><SVCURRENTCOMPANY>{Escape(tallyCompanyName)}</SVCURRENTCOMPANY></STATICVARIABLES></REQUESTDESC><REQUESTDATA></REQUESTDATA></IMPORTDATA></BODY></ENVELOPE>";
        }

        var vkIds = voucherData.Select(v => v.Id).ToList();

        // Fetch voucher lines in chunks
        var voucherLines = new List<VoucherLineExportDto>();
        // Ids are sent in batches of 2000 to keep each IN list bounded. For example, 4500 ids
        // produce three queries covering 2000, 2000 and 500 ids.
        for (var i = 0; i < vkIds.Count; i += 2000)
        {
            var chunk = vkIds.Skip(i).Take(2000).ToList();
            var chunkLines = await _db.VoucherLines
                .AsNoTracking()
                .Where(l => chunk.Contains(l.VoucherId))
                .Select(l => new VoucherLineExportDto(
                    l.Id,
                    l.VoucherId,
                    l.LedgerId,
                    l.Side,
                    l.Amount,
                    l.BillAllocations.Select(b => new BillAllocationExportDto(
                        b.BillReference,
                        b.RefType.ToString(),
                        b.Amount)).ToList()))
                .ToListAsync(ct);
            voucherLines.AddRange(chunkLines);
        }

        // Fetch inventory item lines in chunks, only if needed
        var voucherItemLines = new List<VoucherItemLineExportDto>();
        // Item lines are loaded only when inventory is wanted. In ledger-only mode every voucher's
        // item list stays empty.
        if (!withoutInventory)
        {
            for (var i = 0; i < vkIds.Count; i += 2000)
            {
                var chunk = vkIds.Skip(i).Take(2000).ToList();
                var chunkItems = await _db.VoucherItemLines
                    .AsNoTracking()
                    .Where(it => chunk.Contains(it.VoucherId))
                    .Select(it => new VoucherItemLineExportDto(
                        it.VoucherId,
                        it.StockItemId,
                        it.Quantity,
                        it.Rate,
                        it.Amount,
                        it.IsInward))
                    .ToListAsync(ct);
                voucherItemLines.AddRange(chunkItems);
            }
        }

        // Vouchers with no lines get no dictionary entry. The per-voucher lookup below substitutes
        // an empty list for them.
        var linesByVoucher = voucherLines
            .GroupBy(l => l.VoucherId)
            .ToDictionary(g => g.Key, g => g.ToList());

        var itemLinesByVoucher = voucherItemLines
            .GroupBy(i => i.VoucherId)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Fetch ledger names
        var ledgerNameMap = await _db.Ledgers.AsNoTracking()
            .Where(l => l.CompanyId == companyId)
            .ToDictionaryAsync(l => l.Id, l => l.Name.Trim(), ct);

        // Fetch stock items unless exporting without inventory
        Dictionary<Guid, (string Name, string UnitSymbol)> stockItemMap;
        // In ledger-only mode no stock item is ever looked up, so an empty map is used instead of
        // a query.
        if (withoutInventory)
        {
            stockItemMap = new Dictionary<Guid, (string Name, string UnitSymbol)>();
        }
        else
        {
            // Names are trimmed, and a stock item with no unit, or a unit with no symbol, gets
            // "NOS".
            stockItemMap = await _db.StockItems
                .AsNoTracking()
                .Include(s => s.Unit)
                .Where(s => s.CompanyId == companyId)
                .ToDictionaryAsync(
                    s => s.Id,
                    s => (s.Name.Trim(), s.Unit?.Symbol?.Trim() ?? "NOS"),
                    ct);
        }

        // The envelope header here matches the empty-result string above, but is written with
        // indentation and line breaks.
        var sb = new StringBuilder();
        sb.AppendLine("<ENVELOPE>");
        sb.AppendLine("  <HEADER>");
        sb.AppendLine("    <TALLYREQUEST>Import Data</TALLYREQUEST>");
        sb.AppendLine("  </HEADER>");
        sb.AppendLine("  <BODY>");
        sb.AppendLine("    <IMPORTDATA>");
        sb.AppendLine("      <REQUESTDESC>");
        sb.AppendLine("        <REPORTNAME>Vouchers</REPORTNAME>");
        sb.AppendLine("        <STATICVARIABLES>");
        sb.AppendLine($"          <SVCURRENTCOMPANY>{Escape(tallyCompanyName)}</SVCURRENTCOMPANY>");
        sb.AppendLine("        </STATICVARIABLES>");
        sb.AppendLine("      </REQUESTDESC>");
        sb.AppendLine("      <REQUESTDATA>");

        foreach (var v in voucherData)
        {
            // A fresh context per voucher keeps the party name, type flags and allocation totals
            // from carrying over between vouchers. The ledger name map is the shared dictionary.
            var context = new VoucherExportContext
            {
                ledgerNameMap = ledgerNameMap
            };

            // Type matching below is case-insensitive, so only surrounding whitespace matters
            // here.
            var vType = v.VoucherTypeName?.Trim() ?? "Journal";
            var vDate = v.VoucherDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

            var lines = linesByVoucher.TryGetValue(v.Id, out var lList) ? lList : new List<VoucherLineExportDto>();
            var items = itemLinesByVoucher.TryGetValue(v.Id, out var iList) ? iList : new List<VoucherItemLineExportDto>();

            // The list returned by DropSettledClearingLines replaces the voucher's lines before
            // the emptiness check. All later steps, including the party choice and allocation, see
            // only that list.
            lines = TallyXmlExportService.DropSettledClearingLines(lines, context.ledgerNameMap);

            // A voucher with no ledger lines and no items left has nothing to write and is skipped
            // entirely.
            if (lines.Count == 0 && items.Count == 0)
            {
                continue;
            }

            // Stock-type vouchers, and vouchers that carry items but no ledger lines, are exported
            // in Inventory Voucher View under a native stock voucher type.
            bool isStockFriendlyType = vType.Contains("Stock Journal", StringComparison.OrdinalIgnoreCase) ||
                                       vType.Contains("Manufacturing", StringComparison.OrdinalIgnoreCase) ||
                                       vType.Contains("Mfg", StringComparison.OrdinalIgnoreCase) ||
                                       vType.Contains("Physical Stock", StringComparison.OrdinalIgnoreCase) ||
                                       vType.Contains("Delivery Note", StringComparison.OrdinalIgnoreCase) ||
                                       vType.Contains("Receipt Note", StringComparison.OrdinalIgnoreCase) ||
                                       vType.Contains("Material In", StringComparison.OrdinalIgnoreCase) ||
                                       vType.Contains("Material Out", StringComparison.OrdinalIgnoreCase) ||
                                       (lines.Count == 0 && items.Count > 0);

            // In ledger-only mode item lists are empty, so only vouchers whose type name matches
            // one of the stock keywords reach this skip.
            if (withoutInventory && isStockFriendlyType)
            {
                continue; // Skip stock/item-based vouchers when exporting ledger-only
            }

            // These are exact name comparisons. A type such as "Sales GST" is not treated as Sales
            // and falls through to the first-line party rule.
            bool isSales = vType.Equals("Sales", StringComparison.OrdinalIgnoreCase);
            bool isCreditNote = vType.Equals("Credit Note", StringComparison.OrdinalIgnoreCase);
            bool isPurchase = vType.Equals("Purchase", StringComparison.OrdinalIgnoreCase);
            bool isDebitNote = vType.Equals("Debit Note", StringComparison.OrdinalIgnoreCase);
            context.isSales = isSales;
            context.isCreditNote = isCreditNote;
            context.isPurchase = isPurchase;
            context.isDebitNote = isDebitNote;

            // Party ledger: the debit line for Sales / Debit Note, the credit line for
            // Credit Note / Purchase, otherwise the first line of the voucher.
            context.partyName = null;
            // Stock-type vouchers get no party ledger, so no PARTYLEDGERNAME is written for them.
            if (!isStockFriendlyType)
            {
                if (isSales)
                {
                    var drDebtor = lines.FirstOrDefault(l => l.Side == BalanceType.Debit);
                    // The first debit line wins. If its ledger id is not in the name map, no party
                    // is set, even when a later debit line would resolve.
                    if (drDebtor != null && context.ledgerNameMap.TryGetValue(drDebtor.LedgerId, out var pDebtor)) context.partyName = pDebtor;
                }
                else if (isCreditNote)
                {
                    var crReceivable = lines.FirstOrDefault(l => l.Side == BalanceType.Credit);
                    if (crReceivable != null && context.ledgerNameMap.TryGetValue(crReceivable.LedgerId, out var pReceivable)) context.partyName = pReceivable;
                }
                else if (isPurchase)
                {
                    var crCreditor = lines.FirstOrDefault(l => l.Side == BalanceType.Credit);
                    if (crCreditor != null && context.ledgerNameMap.TryGetValue(crCreditor.LedgerId, out var pCreditor)) context.partyName = pCreditor;
                }
                else if (isDebitNote)
                {
                    var drPayable = lines.FirstOrDefault(l => l.Side == BalanceType.Debit);
                    if (drPayable != null && context.ledgerNameMap.TryGetValue(drPayable.LedgerId, out var pPayable)) context.partyName = pPayable;
                }
                else
                {
                    var firstLine = lines.FirstOrDefault();
                    if (firstLine != null && context.ledgerNameMap.TryGetValue(firstLine.LedgerId, out var pFirst)) context.partyName = pFirst;
                }
            }

            // Only Reversing Journals use ApplicableDate as the effective date, falling back to
            // the voucher date when that is null. All other types use the voucher date for both.
            string effectiveDate = vType.Contains("Reversing Journal", StringComparison.OrdinalIgnoreCase) ? (v.ApplicableDate?.ToString("yyyyMMdd", CultureInfo.InvariantCulture) ?? vDate) : vDate;
            // The checks run in the order listed, and any unmatched stock-type name becomes "Stock
            // Journal". For example, "Mfg Journal" maps to "Stock Journal", and a "Sales" voucher
            // that has items but no ledger lines is also sent as "Stock Journal".
            var tallyMappedVoucherTypeName = isStockFriendlyType ? (
                vType.Contains("Delivery", StringComparison.OrdinalIgnoreCase) ? "Delivery Note" :
                vType.Contains("Receipt Note", StringComparison.OrdinalIgnoreCase) ? "Receipt Note" :
                vType.Contains("Physical", StringComparison.OrdinalIgnoreCase) ? "Physical Stock" :
                vType.Contains("Material In", StringComparison.OrdinalIgnoreCase) ? "Material In" :
                vType.Contains("Material Out", StringComparison.OrdinalIgnoreCase) ? "Material Out" :
                "Stock Journal"
            ) : vType;

            // Ledger-only exports always use the accounting view, and so do non-stock vouchers.
            // Only stock-type vouchers with inventory get the inventory view.
            string objView = withoutInventory || !isStockFriendlyType
                ? "Accounting Voucher View"
                : "Inventory Voucher View";

            sb.AppendLine("        <TALLYMESSAGE xmlns:UDF=\"TALLYUDF\">");
            // The DATE attribute and the DATE element carry the voucher date. The effective date
            // may differ for Reversing Journals.
            sb.AppendLine($"          <VOUCHER DATE=\"{vDate}\" VCHTYPE=\"{Escape(tallyMappedVoucherTypeName)}\" ACTION=\"Create Or Alter\" OBJVIEW=\"{objView}\">");
            sb.AppendLine($"            <DATE>{vDate}</DATE>");
            sb.AppendLine($"            <EFFECTIVEDATE>{effectiveDate}</EFFECTIVEDATE>");
            sb.AppendLine($"            <VOUCHERTYPENAME>{Escape(tallyMappedVoucherTypeName)}</VOUCHERTYPENAME>");
            sb.AppendLine($"            <VOUCHERNUMBER>{Escape(v.VoucherNumber.Trim())}</VOUCHERNUMBER>");
            sb.AppendLine("            <ISINVOICE>No</ISINVOICE>");

            if (!string.IsNullOrWhiteSpace(v.ReferenceNumber))
                sb.AppendLine($"            <REFERENCE>{Escape(v.ReferenceNumber.Trim())}</REFERENCE>");

            if (!string.IsNullOrWhiteSpace(context.partyName))
                sb.AppendLine($"            <PARTYLEDGERNAME>{Escape(context.partyName)}</PARTYLEDGERNAME>");

            if (!string.IsNullOrWhiteSpace(v.Narration))
                sb.AppendLine($"            <NARRATION>{Escape(v.Narration.Trim())}</NARRATION>");

            // The id is written in "N" format, 32 hex digits with no hyphens, so re-exporting the
            // same voucher yields the same REMOTEID.
            sb.AppendLine($"            <REMOTEID>ConnectERP-{v.Id:N}</REMOTEID>");

            // The acknowledgement number, date and QR code are written only when an IRN is
            // present. On their own they are ignored.
            if (!string.IsNullOrWhiteSpace(v.Irn))
            {
                sb.AppendLine($"            <IRN>{Escape(v.Irn.Trim())}</IRN>");
                if (!string.IsNullOrWhiteSpace(v.IrnAckNo))
                    sb.AppendLine($"            <IRNACKNO>{Escape(v.IrnAckNo.Trim())}</IRNACKNO>");
                if (v.IrnAckDate.HasValue)
                    sb.AppendLine($"            <IRNACKDATE>{v.IrnAckDate.Value:yyyyMMdd}</IRNACKDATE>");
                if (!string.IsNullOrWhiteSpace(v.IrnQrCode))
                    sb.AppendLine($"            <IRNQRCODE>{Escape(v.IrnQrCode.Trim())}</IRNQRCODE>");
            }

            // Stock-type vouchers carry inventory entries only: outward items first, then inward
            // items with negative amounts, each with an explicit batch allocation.
            if (!withoutInventory && isStockFriendlyType)
            {
                // Outward items come first, with positive amounts. Items missing from the stock
                // map are written as "Item" with unit "NOS".
                foreach (var itemLine in items.Where(il => !il.IsInward))
                {
                    var stockData = stockItemMap.TryGetValue(itemLine.StockItemId, out var itemData);
                    var itemName = stockData ? itemData.Name : "Item";
                    var unitSym = stockData ? itemData.UnitSymbol : "NOS";
                    var qty = itemLine.Quantity;
                    var rate = itemLine.Rate;
                    var amt = itemLine.Amount;

                    sb.AppendLine("            <INVENTORYENTRIESOUT.LIST>");
                    sb.AppendLine($"              <STOCKITEMNAME>{Escape(itemName)}</STOCKITEMNAME>");
                    sb.AppendLine("              <ISDEEMEDPOSITIVE>No</ISDEEMEDPOSITIVE>");
                    // The rate is written as the amount per unit. For example, a rate of 12.5 with
                    // unit "KG" becomes "12.50/KG".
                    sb.AppendLine($"              <RATE>{rate.ToString("F2", CultureInfo.InvariantCulture)}/{Escape(unitSym)}</RATE>");
                    sb.AppendLine($"              <AMOUNT>{amt.ToString("F2", CultureInfo.InvariantCulture)}</AMOUNT>");
                    sb.AppendLine($"              <ACTUALQTY>{qty.ToString("F2", CultureInfo.InvariantCulture)} {Escape(unitSym)}</ACTUALQTY>");
                    sb.AppendLine($"              <BILLEDQTY>{qty.ToString("F2", CultureInfo.InvariantCulture)} {Escape(unitSym)}</BILLEDQTY>");
                    sb.AppendLine("              <BATCHALLOCATIONS.LIST>");
                    sb.AppendLine("                <GODOWNNAME>Main Location</GODOWNNAME>");
                    sb.AppendLine("                <BATCHNAME>Primary Batch</BATCHNAME>");
                    sb.AppendLine($"                <AMOUNT>{amt.ToString("F2", CultureInfo.InvariantCulture)}</AMOUNT>");
                    sb.AppendLine($"                <ACTUALQTY>{qty.ToString("F2", CultureInfo.InvariantCulture)} {Escape(unitSym)}</ACTUALQTY>");
                    sb.AppendLine($"                <BILLEDQTY>{qty.ToString("F2", CultureInfo.InvariantCulture)} {Escape(unitSym)}</BILLEDQTY>");
                    sb.AppendLine("              </BATCHALLOCATIONS.LIST>");
                    sb.AppendLine("            </INVENTORYENTRIESOUT.LIST>");
                }

                // Inward items follow with ISDEEMEDPOSITIVE Yes, and their amount is negated by
                // prefixing a minus sign. An Amount of 250 becomes "-250.00".
                foreach (var itemLine in items.Where(il => il.IsInward))
                {
                    var stockData = stockItemMap.TryGetValue(itemLine.StockItemId, out var itemData);
                    var itemName = stockData ? itemData.Name : "Item";
                    var unitSym = stockData ? itemData.UnitSymbol : "NOS";
                    var qty = itemLine.Quantity;
                    var rate = itemLine.Rate;
                    var amt = itemLine.Amount;

                    sb.AppendLine("            <INVENTORYENTRIESIN.LIST>");
                    sb.AppendLine($"              <STOCKITEMNAME>{Escape(itemName)}</STOCKITEMNAME>");
                    sb.AppendLine("              <ISDEEMEDPOSITIVE>Yes</ISDEEMEDPOSITIVE>");
                    sb.AppendLine($"              <RATE>{rate.ToString("F2", CultureInfo.InvariantCulture)}/{Escape(unitSym)}</RATE>");
                    sb.AppendLine($"              <AMOUNT>-{amt.ToString("F2", CultureInfo.InvariantCulture)}</AMOUNT>");
                    sb.AppendLine($"              <ACTUALQTY>{qty.ToString("F2", CultureInfo.InvariantCulture)} {Escape(unitSym)}</ACTUALQTY>");
                    sb.AppendLine($"              <BILLEDQTY>{qty.ToString("F2", CultureInfo.InvariantCulture)} {Escape(unitSym)}</BILLEDQTY>");
                    sb.AppendLine("              <BATCHALLOCATIONS.LIST>");
                    sb.AppendLine("                <GODOWNNAME>Main Location</GODOWNNAME>");
                    sb.AppendLine("                <BATCHNAME>Primary Batch</BATCHNAME>");
                    sb.AppendLine($"                <AMOUNT>-{amt.ToString("F2", CultureInfo.InvariantCulture)}</AMOUNT>");
                    sb.AppendLine($"                <ACTUALQTY>{qty.ToString("F2", CultureInfo.InvariantCulture)} {Escape(unitSym)}</ACTUALQTY>");
                    sb.AppendLine($"                <BILLEDQTY>{qty.ToString("F2", CultureInfo.InvariantCulture)} {Escape(unitSym)}</BILLEDQTY>");
                    sb.AppendLine("              </BATCHALLOCATIONS.LIST>");
                    sb.AppendLine("            </INVENTORYENTRIESIN.LIST>");
                }
            }
            else
            {
                // Pre-calculate the distribution of inventory items to party ledger lines
                var partyLines = lines.Where(l => IsAllocationLine(context, l)).ToList();
                // Maps a ledger line id to the items placed under that line. Lines with no entry
                // carry no inventory allocations.
                var itemsPerPartyLine = new Dictionary<Guid, List<VoucherItemLineExportDto>>();
                var lineAllocatedAmt = new Dictionary<Guid, decimal>();
                // The context holds the same dictionary, so AllocationOrderKey sees the running
                // totals as each item is assigned.
                context.lineAllocatedAmt = lineAllocatedAmt;

                // Items are distributed only when there are candidate lines. If no line qualifies,
                // the voucher's items are not written in the accounting view at all.
                if (!withoutInventory && items.Count > 0 && partyLines.Count > 0)
                {
                    // Every candidate starts at zero, so the first pass compares each item against
                    // the full line amount.
                    foreach (var pl in partyLines) lineAllocatedAmt[pl.Id] = 0m;

                    foreach (var itemLine in items)
                    {
                        // Takes the first line whose remaining amount exactly equals the item's
                        // amount, then the first whose remainder exceeds it, then the first with
                        // any positive remainder, and finally the line with the largest remainder.
                        // For example, with lines A=1000 and B=500 and items 500, 700 and 300: 500
                        // goes to B (exact), 700 goes to A (fits), and 300 goes to A (exact
                        // remainder). The last tier cannot fail because the candidate list is
                        // non-empty here.
                        var targetLine = partyLines.FirstOrDefault(l => IsPrimaryAllocationTarget(context, l, itemLine))
                                         ?? partyLines.FirstOrDefault(l => IsSecondaryAllocationTarget(context, l, itemLine))
                                         ?? partyLines.FirstOrDefault(l => IsFallbackAllocationTarget(context, l, itemLine))
                                         ?? partyLines.OrderByDescending(l => AllocationOrderKey(context, l)).First();

                        // The remainders are updated before the next item is placed, so the order
                        // of items affects where later items land.
                        lineAllocatedAmt[targetLine.Id] += itemLine.Amount;
                        if (!itemsPerPartyLine.ContainsKey(targetLine.Id))
                            itemsPerPartyLine[targetLine.Id] = new List<VoucherItemLineExportDto>();
                        itemsPerPartyLine[targetLine.Id].Add(itemLine);
                    }
                }

                foreach (var line in lines)
                {
                    string ledgerName;

                    // An unknown ledger id is written against "Suspense A/c" instead of being
                    // skipped, so the voucher keeps every line.
                    if (!context.ledgerNameMap.TryGetValue(line.LedgerId, out ledgerName!))
                    {
                        // Unknown ledger IDs are exported against the suspense ledger rather than skipped
                        ledgerName = "Suspense A/c";
                    }

                    bool isDebit = line.Side == BalanceType.Debit;
                    // Debits are written as negative amounts with ISDEEMEDPOSITIVE Yes, and
                    // credits as positive amounts with No. A debit of 1000 becomes "-1000.00".
                    decimal signedAmt = isDebit ? -line.Amount : line.Amount;
                    // The party flag is set by a case-insensitive name match. Every line whose
                    // ledger name equals the party name is flagged, not only the line the party
                    // was chosen from.
                    bool isPartyLine = !string.IsNullOrEmpty(context.partyName) && ledgerName.Equals(context.partyName, StringComparison.OrdinalIgnoreCase);

                    sb.AppendLine("            <ALLLEDGERENTRIES.LIST>");
                    sb.AppendLine($"              <LEDGERNAME>{Escape(ledgerName)}</LEDGERNAME>");
                    if (isPartyLine)
                    {
                        sb.AppendLine("              <ISPARTYLEDGER>Yes</ISPARTYLEDGER>");
                    }
                    sb.AppendLine($"              <ISDEEMEDPOSITIVE>{(isDebit ? "Yes" : "No")}</ISDEEMEDPOSITIVE>");
                    sb.AppendLine($"              <AMOUNT>{signedAmt.ToString("F2", CultureInfo.InvariantCulture)}</AMOUNT>");

                    foreach (var bill in line.BillAllocations)
                    {
                        // Bill allocations take the same sign as their line. A debit line's bill
                        // of 400 is written as "-400.00".
                        decimal billAmt = isDebit ? -bill.Amount : bill.Amount;
                        sb.AppendLine("              <BILLALLOCATIONS.LIST>");
                        sb.AppendLine($"                <NAME>{Escape(bill.BillReference.Trim())}</NAME>");
                        sb.AppendLine($"                <BILLTYPE>{ToTallyBillType(bill.BillType)}</BILLTYPE>");
                        sb.AppendLine($"                <AMOUNT>{billAmt.ToString("F2", CultureInfo.InvariantCulture)}</AMOUNT>");
                        sb.AppendLine("              </BILLALLOCATIONS.LIST>");
                    }

                    // Items placed under this line during allocation are nested inside it, with
                    // their amounts signed like the line.
                    if (!withoutInventory && itemsPerPartyLine.TryGetValue(line.Id, out var assignedItems) && assignedItems.Count > 0)
                    {
                        foreach (var itemLine in assignedItems)
                        {
                            var stockData = stockItemMap.TryGetValue(itemLine.StockItemId, out var itemData);
                            var itemName = stockData ? itemData.Name : "Item";
                            var unitSym = stockData ? itemData.UnitSymbol : "NOS";
                            var qty = itemLine.Quantity;
                            var rate = itemLine.Rate;
                            var amt = itemLine.Amount;

                            decimal invAmt = isDebit ? -amt : amt;

                            sb.AppendLine("              <INVENTORYALLOCATIONS.LIST>");
                            sb.AppendLine($"                <STOCKITEMNAME>{Escape(itemName)}</STOCKITEMNAME>");
                            sb.AppendLine($"                <ISDEEMEDPOSITIVE>{(isDebit ? "Yes" : "No")}</ISDEEMEDPOSITIVE>");
                            sb.AppendLine($"                <RATE>{rate.ToString("F2", CultureInfo.InvariantCulture)}/{Escape(unitSym)}</RATE>");
                            sb.AppendLine($"                <AMOUNT>{invAmt.ToString("F2", CultureInfo.InvariantCulture)}</AMOUNT>");
                            sb.AppendLine($"                <ACTUALQTY>{qty.ToString("F2", CultureInfo.InvariantCulture)} {Escape(unitSym)}</ACTUALQTY>");
                            sb.AppendLine($"                <BILLEDQTY>{qty.ToString("F2", CultureInfo.InvariantCulture)} {Escape(unitSym)}</BILLEDQTY>");
                            sb.AppendLine("                <BATCHALLOCATIONS.LIST>");
                            sb.AppendLine("                  <GODOWNNAME>Main Location</GODOWNNAME>");
                            sb.AppendLine("                  <BATCHNAME>Primary Batch</BATCHNAME>");
                            sb.AppendLine($"                  <AMOUNT>{invAmt.ToString("F2", CultureInfo.InvariantCulture)}</AMOUNT>");
                            sb.AppendLine($"                  <ACTUALQTY>{qty.ToString("F2", CultureInfo.InvariantCulture)} {Escape(unitSym)}</ACTUALQTY>");
                            sb.AppendLine($"                  <BILLEDQTY>{qty.ToString("F2", CultureInfo.InvariantCulture)} {Escape(unitSym)}</BILLEDQTY>");
                            sb.AppendLine("                </BATCHALLOCATIONS.LIST>");
                            sb.AppendLine("              </INVENTORYALLOCATIONS.LIST>");
                        }
                    }

                    sb.AppendLine("            </ALLLEDGERENTRIES.LIST>");
                }
            }

            sb.AppendLine("          </VOUCHER>");
            sb.AppendLine("        </TALLYMESSAGE>");
        }

        sb.AppendLine("      </REQUESTDATA>");
        sb.AppendLine("    </IMPORTDATA>");
        sb.AppendLine("  </BODY>");
        sb.AppendLine("</ENVELOPE>");

        // The result is a single string holding every exported voucher in the order of the header
        // query.
        return sb.ToString();
    }

    /// <summary>
    /// A line that can carry the voucher's items: not the party's own line, and on the side the
    /// goods are booked - credit for Sales / Debit Note, debit for Purchase / Credit Note, either
    /// side for other types.
    /// </summary>
    private static bool IsAllocationLine(VoucherExportContext context, VoucherLineExportDto line)
    {
        // A line whose ledger is the party ledger is never a candidate. Lines with unknown ledger
        // ids cannot match the party, so they stay eligible.
        if (context.ledgerNameMap.TryGetValue(line.LedgerId, out var name)
            && !string.IsNullOrEmpty(context.partyName)
            && name.Equals(context.partyName, StringComparison.OrdinalIgnoreCase))
            return false;
        // The side rules apply only after the party check. For Sales and Debit Note only credit
        // lines qualify. For Purchase and Credit Note only debit lines qualify.
        if (context.isSales || context.isDebitNote) return line.Side == BalanceType.Credit;
        if (context.isPurchase || context.isCreditNote) return line.Side == BalanceType.Debit;
        return true;
    }

    /// <summary>What is left of the line's amount after the items already placed under it.</summary>
    private static decimal AllocationOrderKey(VoucherExportContext context, VoucherLineExportDto line) =>
        line.Amount - context.lineAllocatedAmt.GetValueOrDefault(line.Id);

    /// <summary>The item's amount is exactly what is left of the line.</summary>
    private static bool IsPrimaryAllocationTarget(VoucherExportContext context, VoucherLineExportDto line, VoucherItemLineExportDto item) =>
        AllocationOrderKey(context, line) == item.Amount;

    /// <summary>The item's amount fits in what is left of the line.</summary>
    private static bool IsSecondaryAllocationTarget(VoucherExportContext context, VoucherLineExportDto line, VoucherItemLineExportDto item) =>
        AllocationOrderKey(context, line) > item.Amount;

    /// <summary>Something is left of the line at all.</summary>
    private static bool IsFallbackAllocationTarget(VoucherExportContext context, VoucherLineExportDto line, VoucherItemLineExportDto item) =>
        AllocationOrderKey(context, line) > 0m;

    /// <summary>
    /// Mutable state for one voucher. The type flags and party name are set before any allocation
    /// helper runs, and lineAllocatedAmt is replaced with that voucher's running totals before
    /// distribution starts.
    /// </summary>
    private sealed class VoucherExportContext
    {
        public Dictionary<Guid, string> ledgerNameMap = new();
        public string? partyName;
        public bool isSales;
        public bool isCreditNote;
        public bool isPurchase;
        public bool isDebitNote;
        public Dictionary<Guid, decimal> lineAllocatedAmt = new();
    }
}
