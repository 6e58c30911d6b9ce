using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.TallyImport.Dtos;
using BranoRel.Domain.Entities.Inventory;

namespace BranoRel.Application.Features.TallyImport.Commands;

public partial class AuditTallyMastersCommandHandler : IRequestHandler<AuditTallyMastersCommand, TallyMastersAuditDto>
{
    /// <summary>
    /// Tally item.OpeningRate ke saath ERP.OpeningStockRate bhi compare hota hai.
    /// Tally = default rate source of truth; ERP.OpeningRate user-editable stored value.
    /// </summary>
    private async Task<TallyStockOpeningAuditDto> AuditStockOpeningAsync(Guid cid, IReadOnlyList<ParsedTallyStockItem> tallyItems, CancellationToken ct)
    {
        // Build Tally lookup (name (ci) → qty + rate)
        var tallyByName = new Dictionary<string, (decimal Qty, decimal Rate, string EntryName)>(StringComparer.OrdinalIgnoreCase);
        foreach (var tItem in tallyItems)
        {
            var key = Norm(tItem.Name);
            if (key.Length == 0) continue;
            // The first Tally entry wins when two names normalise to the same key; later
            // duplicates are ignored.
            if (!tallyByName.ContainsKey(key))
            {
                // A negative Tally rate is clamped to 0 here, so an ERP rate of 0 never counts as
                // a rate mismatch against it.
                tallyByName[key] = (tItem.OpeningQty, Math.Max(0m, tItem.OpeningRate), tItem.Name.Trim());
            }
        }

        // With no usable Tally names there is nothing to match, so the ERP queries are skipped.
        if (tallyByName.Count == 0)
            return new TallyStockOpeningAuditDto(0, new List<TallyStockOpeningMismatchDto>());

        // Load all ERP stock items for this company with group name.
        var erpItemsRaw = await _db.StockItems
            .AsNoTracking()
            .Where(i => i.CompanyId == cid)
            .Select(i => new
            {
                i.Id,
                i.Name,
                i.OpeningStockQty,
                i.OpeningStockRate,
                GroupName = i.ItemGroup != null ? i.ItemGroup.Name : null,
            })
            .ToListAsync(ct);

        // Find stock item IDs already referenced by vouchers with status 4 — these are locked
        var lockedItemIds = await _db.VoucherItemLines
            .AsNoTracking()
            .Where(l => _db.Vouchers.Any(v =>
                v.Id == l.VoucherId &&
                v.CompanyId == cid &&
                (int)v.Status == 4))
            .Select(l => l.StockItemId)
            .Distinct()
            .ToListAsync(ct);

        // Items in this set are still reported; the flag only marks them as used in status-4
        // vouchers.
        var lockedSet = new HashSet<Guid>(lockedItemIds);

        // Correlate by name
        var mismatches = new List<TallyStockOpeningMismatchDto>();
        foreach (var item in erpItemsRaw)
        {
            var key = Norm(item.Name);
            // ERP items whose normalised name has no Tally entry are skipped, never reported.
            if (!tallyByName.TryGetValue(key, out var t)) continue;

            // qty AND rate dono compare.
            // Tolerance: qty 0.001, rate 0.005 (paise precision).
            var qtyMismatch = Math.Abs(t.Qty - item.OpeningStockQty) >= 0.001m;
            // A difference of exactly the tolerance counts as a mismatch, e.g. 10.000 vs 10.005
            // flags the rate.
            var rateMismatch = Math.Abs(t.Rate - item.OpeningStockRate) >= 0.005m;
            if (!qtyMismatch && !rateMismatch) continue;

            mismatches.Add(new TallyStockOpeningMismatchDto(
                item.Name,
                item.GroupName,
                t.Qty,
                item.OpeningStockQty,
                t.Rate,
                item.OpeningStockRate,
                lockedSet.Contains(item.Id)));
        }

        // Ordered by absolute quantity difference, so a rate-only mismatch (difference 0) sorts
        // after every quantity mismatch; ties are broken by name, case-insensitively.
        var sorted = mismatches.OrderByDescending(i => Math.Abs(i.TallyOpeningQty - i.ErpOpeningQty)).ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase).Take(200).ToList();

        // The first value is the full mismatch count before the 200 cap, so it can exceed the list
        // length.
        return new TallyStockOpeningAuditDto(mismatches.Count, sorted);
    }
}
