using System.Linq.Expressions;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Routes;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.LoadSheets;

/// <summary>
/// Shared core for building <b><i>bill-wise</i></b> load sheets. Every caller shows the same bills,
/// in the same order, with the SAME figures as the matching Sales Invoice: the bill's grand total
/// comes from its ledger lines, not from a re-summed item total, and the item quantities are
/// grouped per stock item.
///
/// Notes:
///   1. All Sales / Sales-After-Order / Debt-Collection-After-Order voucher types of the company
///      are kept, not just the first one.
///   2. The delivery address and phone come from the voucher's consignee (when shipping elsewhere),
///      then from the buyer fields, then from the party ledger.
/// </summary>
public static partial class LoadSheetBuilder
{
    /// <summary>
    /// Shared tail: project an ACTIVE-filtered voucher scope into
    /// bills (+ resolved item header).
    /// </summary>
    public static async Task<List<Bill>> LoadBillsAsync(
        IApplicationDbContext db, Guid companyId, IQueryable<Voucher> vouchers, CancellationToken ct)
    {
        // voucher type -> category (all types in one small query, filtered client-side).
        var typeCategories = await db.VoucherTypes.AsNoTracking()
            .Where(t => t.CompanyId == companyId)
            .Select(t => new { t.Id, t.Category })
            .ToDictionaryAsync(t => t.Id, t => t.Category, ct);
        // Type ids are resolved in memory so the voucher query below gets a plain id list to
        // translate into an IN filter.
        var allowedTypeIds = typeCategories
            .Where(kv => Categories.Contains(kv.Value)).Select(kv => kv.Key).ToList();

        // The 5000 cap is applied after ordering, so the earliest bills by date, then voucher
        // number, are kept. The order here is the output order.
        var headers = (await vouchers
            .Where(v => allowedTypeIds.Contains(v.VoucherTypeId))
            .OrderBy(v => v.VoucherDate).ThenBy(v => v.VoucherNumber)
            .Select(v => new
            {
                v.Id, v.VoucherNumber, v.VoucherDate, v.Status, v.VoucherTypeId,
                v.PartyLedgerId, v.BuyerName, v.BuyerAddress, v.BuyerPhoneNumber,
                v.ShipToSameAsBuyer, v.ConsigneeName, v.ConsigneeAddress, v.ConsigneePhoneNumber,
                v.DeliveryStatus,
                v.ConvertedToInvoiceVoucherId
            })
            .Take(5000)
            .ToListAsync(ct)).ToList();

        // With no bills, the remaining queries are skipped.
        if (headers.Count == 0) return new List<Bill>();

        var ids = headers.Select(h => h.Id).ToList();

        // item lines (StockItem voucher lines only) — grouped per bill per item below.
        var itemLines = await db.VoucherItemLines.AsNoTracking()
            .Where(i => ids.Contains(i.VoucherId))
            .Select(i => new { i.VoucherId, i.StockItemId, i.Quantity, i.Amount })
            .ToListAsync(ct);

        // ledger-line balances — totals + Debit-side fallback for the total.
        var lines = await db.VoucherLines.AsNoTracking()
            .Where(l => ids.Contains(l.VoucherId))
            .Select(l => new { l.VoucherId, l.LedgerId, l.Side, l.Amount })
            .ToListAsync(ct);

        // GroupIdsAsync is awaited here, but its result is not read again in this method.
        var debtorGroups = await DebtorLedgers.GroupIdsAsync(db, companyId, ct);
        // Only Debit-side ledgers feed the fallback total, so only their groups are loaded.
        var lineLedgerIds = lines.Where(l => l.Side == BalanceType.Debit).Select(l => l.LedgerId).Distinct().ToList();

        // Debit-side line ledger → group, for the Debit-fallback predicate below.
        var lineLedgerGroups = lineLedgerIds.Count == 0
            ? new Dictionary<Guid, Guid>()
            : await db.Ledgers.AsNoTracking().IgnoreQueryFilters()
                .Where(l => lineLedgerIds.Contains(l.Id))
                .ToDictionaryAsync(l => l.Id, l => l.AccountGroupId, ct);

        // Group natures of those Debit-side ledgers (a Debit-side ledger can land in ANY group).
        var debitGroupIds = lineLedgerGroups.Values.Distinct().ToList();
        // A group missing from this map still counts as qualifying in the fallback, because the
        // lookup defaults to true. A Debit ledger missing from lineLedgerGroups is excluded
        // instead.
        var groupNatures = debitGroupIds.Count == 0
            ? new Dictionary<Guid, GroupNature>()
            : await db.AccountGroups.AsNoTracking().IgnoreQueryFilters()
                .Where(g => debitGroupIds.Contains(g.Id))
                .ToDictionaryAsync(g => g.Id, g => g.Nature, ct);
        var headerParty = headers.ToDictionary(h => h.Id, h => h.PartyLedgerId);

        // Bills without a party ledger contribute nothing. Duplicates are removed so each party
        // ledger is fetched once.
        var partyIds = headerParty.Values.Where(p => p.HasValue).Select(p => p!.Value).Distinct().ToList();
        var partyRows = partyIds.Count == 0
            ? new Dictionary<Guid, (string Name, string? Address, string? PhoneNumber, Guid? RouteId)>()
            : await db.Ledgers.AsNoTracking().IgnoreQueryFilters()
                .Where(l => partyIds.Contains(l.Id))
                .Select(l => new { l.Id, l.Name, l.Address, l.PhoneNumber, l.RouteId })
                .ToDictionaryAsync(l => l.Id, l => (l.Name, l.Address, l.PhoneNumber, l.RouteId), ct);

        // assembly
        var result = new List<Bill>(headers.Count);
        foreach (var h in headers)
        {
            // This indexer cannot miss, because every header passed the allowedTypeIds filter,
            // which was built from these same keys.
            var by = typeCategories[h.VoucherTypeId];
            var pid = headerParty[h.Id];
            // party is null when the bill has no party id or its ledger row was not found. Every
            // later party lookup then yields null.
            var party = pid.HasValue && partyRows.TryGetValue(pid.Value, out var py)
                ? py : ((string? Name, string? Address, string? PhoneNumber, Guid? RouteId)?)null;

            // displayed address/phone: consignee overrides win, then buyer fields, then the party ledger.
            var customer = FirstText(pid.HasValue ? party?.Name : null, h.BuyerName, h.ConsigneeName) ?? "Cash / Walk-in";
            // The consignee address is used only when shipping elsewhere and it is not blank.
            // Otherwise a blank buyer address falls through to the party ledger.
            var addr = (!h.ShipToSameAsBuyer && !string.IsNullOrWhiteSpace(h.ConsigneeAddress))
                ? h.ConsigneeAddress : FirstText(h.BuyerAddress, pid.HasValue ? party?.Address : null);
            var phone = (!h.ShipToSameAsBuyer && !string.IsNullOrWhiteSpace(h.ConsigneePhoneNumber))
                ? h.ConsigneePhoneNumber : FirstText(h.BuyerPhoneNumber, pid.HasValue ? party?.PhoneNumber : null);

            // item-wise grouping of items (voucher lines)
            var items = itemLines.Where(i => i.VoucherId == h.Id)
                .GroupBy(i => i.StockItemId)
                .Select(g => new BillItem(g.Key, g.Sum(x => x.Quantity), g.Sum(x => x.Amount)))
                .ToList();

            var rowLines = lines.Where(l => l.VoucherId == h.Id).ToList();

            // total = the bill's grand total from its ledger lines — the party's Debit minus its
            // Credit, exactly like the Sales Invoice. Without a party Debit, the qualifying Debit
            // lines are summed; without any ledger lines, the item total is used.
            var hasPartyDebit = pid.HasValue && rowLines.Any(l => l.LedgerId == pid.Value && l.Side == BalanceType.Debit);
            // Example: party Debit lines of 1180 and a party Credit line of 180 give a total of
            // 1000.
            decimal total;
            // NoParty becomes true only when the bill has no ledger lines at all.
            var noParty = false;
            if (hasPartyDebit)
                total = rowLines.Where(l => l.LedgerId == pid!.Value && l.Side == BalanceType.Debit).Sum(l => l.Amount)
                      - rowLines.Where(l => l.LedgerId == pid!.Value && l.Side == BalanceType.Credit).Sum(l => l.Amount);
            else if (rowLines.Count > 0)
                total = rowLines
                    .Where(l => l.Side == BalanceType.Debit && lineLedgerGroups.TryGetValue(l.LedgerId, out var gid)
                        && (groupNatures.TryGetValue(gid, out var n) ? n != GroupNature.Assets && n != GroupNature.Liabilities : true))
                    .Sum(l => l.Amount);
            else
            {
                // Item amounts are only the last resort, used when the voucher has no ledger
                // lines.
                total = items.Sum(i => i.Amount);
                noParty = true;
            }

            // Address and phone are trimmed, and blank values become null. The total is rounded
            // half away from zero, so 12.345 becomes 12.35 and -12.345 becomes -12.35. The route
            // comes only from a found party ledger.
            result.Add(new Bill(
                h.Id, h.VoucherNumber, h.VoucherDate, by, h.Status,
                pid, customer,
                string.IsNullOrWhiteSpace(addr) ? null : addr.Trim(),
                string.IsNullOrWhiteSpace(phone) ? null : phone.Trim(),
                pid.HasValue ? party?.RouteId : null,
                Math.Round(total, 2, MidpointRounding.AwayFromZero),
                h.DeliveryStatus?.ToString(), h.ConvertedToInvoiceVoucherId,
                items, noParty));
        }
        return result;
    }
}
