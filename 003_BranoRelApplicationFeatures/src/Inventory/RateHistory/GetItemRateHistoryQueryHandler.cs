using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Inventory.Queries;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Inventory.RateHistory;

/// <summary>
/// Builds the per-item rate map from voucher line history for the item picker.
///
/// Strategy:
///   • StockItemRate: for the purchase side, the rate of the latest line per item
///     (max VoucherDate, then max CreatedAtUtc on ties); for the sales side, the
///     highest rate per item.
///   • PartyStockItemRate: per-item latest row for the supplied party ledger
///     (either as the voucher's party or as one of its ledger lines).
/// </summary>
public sealed class GetItemRateHistoryQueryHandler
    : IRequestHandler<GetItemRateHistoryQuery, ItemRateHistoryDto>
{
    /// <summary>
    /// Arrays are translated into an IN filter; keep them non-empty or no voucher matches.
    /// </summary>
    private static readonly VoucherCategory[] SalesCategories =
        { VoucherCategory.Sales, VoucherCategory.CreditNote };
    private static readonly VoucherCategory[] PurchaseCategories =
        { VoucherCategory.Purchase };

    private readonly IApplicationDbContext _db;
    public GetItemRateHistoryQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<ItemRateHistoryDto> Handle(
        GetItemRateHistoryQuery request, CancellationToken ct)
    {
        // Any side other than Purchase falls to the sales categories, which include credit notes.
        var categories = request.Side == ItemHistoryRateSide.Purchase
            ? PurchaseCategories
            : SalesCategories;

        // With no as-of date every posted voucher qualifies, since no DateOnly exceeds MaxValue.
        var cutoff = request.AsOfDate ?? DateOnly.MaxValue;

        // Base line query: voucher-type filtered, cutoff-bounded, has a rate.
        var baseLines =
            from il in _db.VoucherItemLines.AsNoTracking()
            join v in _db.Vouchers.AsNoTracking() on il.VoucherId equals v.Id
            where v.CompanyId == request.CompanyId
                  && v.Status == VoucherStatus.Posted
                  && v.VoucherType != null
                  && categories.Contains(v.VoucherType!.Category)
                  && v.VoucherDate <= cutoff
                  && il.Rate > 0
            select new
            {
                // Zero-rate lines are filtered out, so an item with only such lines has no entry
                // in either map.
                il.StockItemId,
                il.Rate,
                v.Id, v.VoucherDate, v.VoucherNumber, v.CreatedAtUtc,
                v.PartyLedgerId,
            };

        IReadOnlyDictionary<Guid, decimal> stockItemRates;
        if (request.Side == ItemHistoryRateSide.Purchase)
        {
            // StockItem latest rate (max date, then max createdAt on ties).
            var stockItemRateProj = await baseLines
                .Select(l => new { l.StockItemId, l.Rate, l.VoucherDate, l.CreatedAtUtc })
                .ToListAsync(ct);
            // Sorting before grouping works because GroupBy keeps source order within each group,
            // so First() is the latest line; lines from 2024-03-01 and 2024-02-10 give the March
            // rate.
            var stockItemRateRows = stockItemRateProj
                .OrderByDescending(r => r.VoucherDate)
                .ThenByDescending(r => r.CreatedAtUtc)
                .GroupBy(r => r.StockItemId)
                .ToDictionary(g => g.Key, g => g.First().Rate);

            stockItemRates = stockItemRateRows;
        }
        else
        {
            // StockItem highest rate.
            stockItemRates = await baseLines
                .GroupBy(l => l.StockItemId)
                .Select(g => new { g.Key, Rate = g.Max(x => x.Rate) })
                .ToDictionaryAsync(r => r.Key, r => r.Rate, ct);
        }

        // Party-level rates (only when a PartyLedgerId was supplied).
        var partyRates = new Dictionary<Guid, PartyLastRateDto>();
        // A null or empty ledger id skips the party lookup, so the party map is returned empty
        // rather than matching vouchers with no party.
        if (request.PartyLedgerId is { } ledgerId && ledgerId != Guid.Empty)
        {
            // A voucher counts for the party when it names the ledger as its party, or, having no
            // party, posts a ledger line to it; a voucher with a different party is never matched
            // through its ledger lines.
            var partyRows = await baseLines
                .Where(l => l.PartyLedgerId == ledgerId ||
                            l.PartyLedgerId == null &&
                            _db.VoucherLines.Any(vl => vl.VoucherId == l.Id && vl.LedgerId == ledgerId))
                .Select(l => new
                {
                    l.StockItemId,
                    l.Rate,
                    l.VoucherDate,
                    VoucherNumber = l.VoucherNumber,
                    l.CreatedAtUtc,
                })
                .ToListAsync(ct);

            var picked = partyRows
                .OrderByDescending(r => r.VoucherDate)
                .ThenByDescending(r => r.CreatedAtUtc)
                .ToList();

            // Rows are newest first, so TryAdd keeps the first, latest row per item and ignores
            // older ones for the same item.
            foreach (var r in picked)
                partyRates.TryAdd(
                    r.StockItemId,
                    new PartyLastRateDto(r.Rate, r.VoucherDate, r.VoucherNumber));
        }

        return new ItemRateHistoryDto(partyRates, stockItemRates);
    }
}
