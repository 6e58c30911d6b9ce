using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Common;

/// <summary>
/// One purchase item line attributed to the supplier it was bought from. Debit-note lines carry
/// negative quantity and amount, so they net off the purchases.
/// </summary>
public sealed record KeyMaterialPurchaseLine(
    Guid VoucherId,
    DateOnly VoucherDate,
    string VoucherNumber,
    string? Narration,
    Guid StockItemId,
    Guid SupplierLedgerId,
    decimal Quantity,
    decimal Rate,
    decimal Amount);

/// <summary>
/// Attributes posted purchase (and debit-note) item lines to a supplier: the voucher's party
/// ledger, else its largest line on the supplier's side whose ledger sits under Sundry Creditors.
/// Lines of vouchers with no such ledger cannot be attributed and are left out.
/// </summary>
public static class KeyMaterialSupplierAttribution
{
    public static async Task<(List<KeyMaterialPurchaseLine> Lines, int RawPurchaseLineCount)> GetAttributedPurchaseLinesAsync(
        IApplicationDbContext db, Guid companyId, IReadOnlyCollection<Guid> stockItemIds,
        DateOnly fromDate, DateOnly toDate, CancellationToken cancellationToken)
    {
        var vouchers = await db.Vouchers.AsNoTracking()
            .Include(v => v.VoucherType).Include(v => v.Lines).Include(v => v.ItemLines)
            .Where(v => v.CompanyId == companyId
                        && v.Status == VoucherStatus.Posted
                        && v.VoucherDate >= fromDate && v.VoucherDate <= toDate
                        && (v.VoucherType.Category == VoucherCategory.Purchase || v.VoucherType.Category == VoucherCategory.DebitNote)
                        && v.ItemLines.Any(il => stockItemIds.Contains(il.StockItemId)))
            .AsSplitQuery()
            .ToListAsync(cancellationToken);

        var groups = await db.AccountGroups.AsNoTracking()
            .Where(g => g.CompanyId == companyId)
            .Select(g => new { g.Id, g.Name, g.ParentGroupId })
            .ToListAsync(cancellationToken);
        var groupById = groups.ToDictionary(g => g.Id);
        var creditorIds = (await db.Ledgers.AsNoTracking()
                .Where(l => l.CompanyId == companyId)
                .Select(l => new { l.Id, l.AccountGroupId })
                .ToListAsync(cancellationToken))
            .Where(l => IsUnder(l.AccountGroupId))
            .Select(l => l.Id)
            .ToHashSet();

        bool IsUnder(Guid groupId)
        {
            var seen = new HashSet<Guid>();
            for (Guid? id = groupId; id is { } gid && seen.Add(gid) && groupById.TryGetValue(gid, out var g); id = g.ParentGroupId)
                if (string.Equals(g.Name, "Sundry Creditors", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        var result = new List<KeyMaterialPurchaseLine>();
        var raw = 0;
        foreach (var v in vouchers)
        {
            var isReturn = v.VoucherType.Category == VoucherCategory.DebitNote;
            // The supplier is credited on a purchase and debited on a debit note.
            var supplierSide = isReturn ? BalanceType.Debit : BalanceType.Credit;
            var supplierId = v.PartyLedgerId
                ?? v.Lines.Where(l => l.Side == supplierSide && creditorIds.Contains(l.LedgerId))
                    .OrderByDescending(l => l.Amount).Select(l => (Guid?)l.LedgerId).FirstOrDefault();
            var sign = isReturn ? -1m : 1m;

            foreach (var il in v.ItemLines.Where(il => stockItemIds.Contains(il.StockItemId)))
            {
                raw++;
                if (supplierId is not { } sid) continue;
                result.Add(new KeyMaterialPurchaseLine(
                    v.Id, v.VoucherDate, v.VoucherNumber, il.Narration ?? v.Narration,
                    il.StockItemId, sid, sign * il.Quantity, il.Rate, sign * il.Amount));
            }
        }

        return (result, raw);
    }

    public static async Task<Dictionary<Guid, string>> ResolveSupplierNamesAsync(
        IApplicationDbContext db, Guid companyId, IReadOnlyCollection<Guid> ledgerIds, CancellationToken cancellationToken)
        => await db.Ledgers.AsNoTracking()
            .Where(l => l.CompanyId == companyId && ledgerIds.Contains(l.Id))
            .ToDictionaryAsync(l => l.Id, l => l.Name, cancellationToken);
}
