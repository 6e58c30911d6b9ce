/*
 * Builds flat report rows, one per line of a posted voucher in a company's date range, each a
 * dictionary of display values keyed by column name. One capped query loads the lines with their
 * voucher header fields. Group names and party-ledger candidates come from separate lookups. A
 * single party name is resolved per voucher and copied onto each of its lines. Amounts are then
 * split into debit, credit and signed columns.
 */
using BranoRel.Domain.Enums;

using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Designer.Reports;

public sealed partial class ReportSourceData
{
    // The ledger rows join VoucherLine to its Voucher for the date, number and type, the ledger for
    // its name, and the account group for the Group axis.
    public async Task<List<Dictionary<string, object?>>> VoucherLedgerLinesAsync(
        Guid companyId, DateOnly fromDate, DateOnly toDate, CancellationToken ct)
    {
        // Ordering by date then number keeps rows stable. Taking one row past the limit detects
        // overflow without a separate count.
        var lines = await _db.VoucherLines.AsNoTracking()
            .Join(_db.Vouchers.AsNoTracking(), l => l.VoucherId, v => v.Id, (l, v) => new { l, v })
            .Where(x => x.v.CompanyId == companyId && x.v.Status == VoucherStatus.Posted
                        && x.v.VoucherDate >= fromDate && x.v.VoucherDate <= toDate)
            .OrderBy(x => x.v.VoucherDate).ThenBy(x => x.v.VoucherNumber)
            .Select(x => new
            {
                x.v.Id,
                x.v.VoucherDate,
                x.v.VoucherNumber,
                Type = x.v.VoucherType != null ? x.v.VoucherType.Name : null,
                Category = x.v.VoucherType != null ? (VoucherCategory?)x.v.VoucherType.Category : null,
                x.v.ReferenceNumber,
                x.v.Narration,
                x.v.PartyLedgerId,
                x.v.BuyerName,
                x.l.LedgerId,
                LedgerName = x.l.Ledger != null ? x.l.Ledger.Name : null,
                GroupId = x.l.Ledger != null ? (Guid?)x.l.Ledger.AccountGroupId : null,
                x.l.Side,
                x.l.Amount,
                LineNarration = x.l.Narration
            })
            .Take(MaxSourceRows + 1)
            .ToListAsync(ct);
        // With a limit of 1000, getting 1001 rows back means the period is too large, so no
        // partial report is returned.
        if (lines.Count > MaxSourceRows)
        {
            throw new ReportDesignException("The period has too many ledger lines for one report - choose a shorter period.");
        }

        // A group id missing from this map gives a null Group rather than an error.
        var groupNames = await _db.AccountGroups.AsNoTracking()
            .Where(g => g.CompanyId == companyId)
            .ToDictionaryAsync(g => g.Id, g => g.Name, ct);

        // One partner query for the whole query, only the distinct voucher leg ledgers a party
        // resolution could ever be asked about.
        var legs = await PartyLedgers.PartyLedgerIdsAsync(
            _db, companyId,
            lines.Where(l => l.PartyLedgerId == null).Select(l => l.LedgerId).Distinct().ToList(),
            ct);
        var partyById = new Dictionary<Guid, string?>();
        // A non-blank BuyerName on the voucher wins. Otherwise the header PartyLedgerId is used,
        // and failing that PartyLedgers.Pick chooses among the voucher's legs by amount.
        foreach (var voucher in lines.GroupBy(l => l.Id))
        {
            var first = voucher.First();
            if (!string.IsNullOrWhiteSpace(first.BuyerName))
            {
                partyById[voucher.Key] = first.BuyerName;
                continue;
            }

            var party = first.PartyLedgerId ?? PartyLedgers.Pick(voucher, l => l.LedgerId, l => l.Amount, legs);
            // The name is taken from the voucher's own lines, so a party ledger that appears on
            // none of them yields a null Party.
            partyById[voucher.Key] = voucher.FirstOrDefault(l => l.LedgerId == party)?.LedgerName;
        }

        var rows = new List<Dictionary<string, object?>>(lines.Count);
        foreach (var line in lines)
        {
            var row = Row();
            AddPeriod(row, line.VoucherDate);
            row["Number"] = line.VoucherNumber;
            row["Type"] = line.Type;
            row["Category"] = line.Category?.ToString();   // enum names, stable in filter text
            row["Reference"] = line.ReferenceNumber;
            row["Narration"] = line.Narration;
            row["Party"] = partyById.GetValueOrDefault(line.Id);
            row["Ledger"] = line.LedgerName;
            row["Group"] = line.GroupId is { } groupId ? groupNames.GetValueOrDefault(groupId) : null;
            row["LineNarration"] = line.LineNarration;
            var debit = line.Side == BalanceType.Debit;
            row["DrCr"] = debit ? "Dr" : "Cr";
            row["Debit"] = debit ? line.Amount : 0m;
            row["Credit"] = debit ? 0m : line.Amount;
            // A credit line of 250 gives Debit 0, Credit 250 and Amount -250, so summing Amount
            // nets debits against credits.
            row["Amount"] = debit ? line.Amount : -line.Amount;   // signed: debit - credit
            rows.Add(row);
        }
        return rows;
    }
}
