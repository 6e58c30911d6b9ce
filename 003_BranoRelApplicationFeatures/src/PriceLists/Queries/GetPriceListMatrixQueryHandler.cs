/*
 * Builds a company's price-list matrix, with one row per active stock item, that item's current
 * stock, and a rate for each slab of the chosen price list. The list is the requested one if
 * found, otherwise the newest active list, and its slab names come from GetSlabs. Stock is the
 * item's opening quantity plus the net inward-minus-outward quantity over item lines on
 * non-cancelled vouchers. Rates the stored list lacks are derived from the item's sales rate and
 * reported per row as missing. All three reads run without change tracking.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.PriceLists.Dtos;

namespace BranoRel.Application.Features.PriceLists.Queries;

public class GetPriceListMatrixQueryHandler : IRequestHandler<GetPriceListMatrixQuery, PriceListMatrixResponse>
{
    private readonly IApplicationDbContext _context;

    public GetPriceListMatrixQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<PriceListMatrixResponse> Handle(GetPriceListMatrixQuery request, CancellationToken cancellationToken)
    {
        // 1. Fetch the PriceList Header and its Items
        Domain.Entities.Inventory.PriceList? priceList = null;

        // A null or empty id skips the direct lookup, and an id that is unknown or belongs to
        // another company also leaves priceList null, so both cases fall through.
        if (request.PriceListId.HasValue && request.PriceListId.Value != Guid.Empty)
        {
            priceList = await _context.PriceLists
                .AsNoTracking()
                .Include(p => p.Items)
                .FirstOrDefaultAsync(p => p.CompanyId == request.CompanyId && p.Id == request.PriceListId.Value, cancellationToken);
        }

        // Fallback picks the most recently created active list. If none exists, priceList stays
        // null and the response below uses its defaults.
        if (priceList == null)
        {
            priceList = await _context.PriceLists
                .AsNoTracking()
                .Include(p => p.Items)
                .Where(p => p.CompanyId == request.CompanyId && p.IsActive)
                .OrderByDescending(p => p.CreatedAtUtc)
                .FirstOrDefaultAsync(cancellationToken);
        }

        var slabs = priceList?.GetSlabs() ?? new List<string>();

        // 2. Fetch all active Stock Items
        var stockItems = await _context.StockItems
            .AsNoTracking()
            .Include(s => s.ItemGroup)
            .Include(s => s.Unit)
            .Where(s => s.CompanyId == request.CompanyId && s.IsActive)
            .OrderBy(s => s.Name)
            .ToListAsync(cancellationToken);

        // Inward quantities add and other lines subtract. Items with no lines are absent from the
        // dictionary, which is why the row mapping defaults to 0m.
        var itemLineBalances = await _context.Vouchers
            .AsNoTracking()
            .Where(v => v.CompanyId == request.CompanyId && (int)v.Status != (int)Domain.Enums.VoucherStatus.Cancelled)
            .SelectMany(v => v.ItemLines.Select(il => new { il.StockItemId, il.Quantity, IsInward = il.IsInward }))
            .GroupBy(m => m.StockItemId)
            .Select(g => new {
                StockItemId = g.Key,
                NetMovement = g.Sum(m => m.IsInward ? m.Quantity : -m.Quantity)
            })
            .ToDictionaryAsync(x => x.StockItemId, x => x.NetMovement, cancellationToken);

        // Pre-group price list items by StockItemId for O(1) row mapping lookups
        var existingItemsMap = (priceList?.Items ?? new List<Domain.Entities.Inventory.PriceListItem>())
            .GroupBy(i => i.StockItemId)
            .ToDictionary(g => g.Key, g => g.ToDictionary(x => x.SlabName, x => x.Rate, StringComparer.OrdinalIgnoreCase));

        var rows = stockItems.Select(s =>
        {
            var lineBalance = itemLineBalances.TryGetValue(s.Id, out var val) ? val : 0m;
            // For example, opening 10 with lines of 5 in and 3 out gives 10 + 2 = 12.
            var effectiveStock = s.OpeningStockQty + lineBalance;

            var slabDict = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            var missingSlabs = new List<string>();

            // An item with no rows in the list gets every slab defaulted and listed as missing.
            if (existingItemsMap.TryGetValue(s.Id, out var existingSlabs))
            {
                foreach (var slab in slabs)
                {
                    // Slab names match case-insensitively, so "Dealer" finds a stored "dealer"
                    // rate.
                    if (existingSlabs.TryGetValue(slab, out var rate))
                    {
                        slabDict[slab] = rate;
                    }
                    else
                    {
                        slabDict[slab] = GetDefaultSlabRate(s.SalesRate, slab);
                        missingSlabs.Add(slab);
                    }
                }
            }
            else
            {
                foreach (var slab in slabs)
                {
                    slabDict[slab] = GetDefaultSlabRate(s.SalesRate, slab);
                    missingSlabs.Add(slab);
                }
            }

            return new PriceListMatrixRowDto(
                s.Id,
                s.PartNumber ?? s.Barcode,
                s.Name,
                s.ItemGroup?.Name,
                s.Unit?.Symbol,
                s.SalesRate,
                effectiveStock,
                slabDict,
                s.ItemGroupId,
                s.IsFavorite,
                missingSlabs
            );
        }).ToList();

        // With no list, the id is Guid.Empty, the name is fixed, IsActive is true and slabs is
        // empty, so every row's slab dictionary and missing list are empty.
        return new PriceListMatrixResponse(
            priceList?.Id ?? Guid.Empty,
            priceList?.Name ?? "Standard B2B Slabs Matrix",
            priceList?.StartDate,
            priceList?.EndDate,
            priceList?.IsActive ?? true,
            slabs,
            rows
        );
    }

    // Mapping Helper for fallback defaults when slab is missing in database
    private static decimal GetDefaultSlabRate(decimal baseRate, string slab)
    {
        // Trimming and lowercasing let " Dealer " hit the dealer multiplier. Unknown names keep
        // the base rate.
        var s = slab.Trim().ToLowerInvariant();
        decimal multiplier = s switch
        {
            "wholesale" => 0.80m,
            "dealer" => 0.75m,
            "distributor" => 0.70m,
            "retail" => 1.00m,
            _ => 1.00m
        };
        // For example, 1.10 at dealer gives 0.825, which rounds away from zero to 0.83, and 24.99
        // at dealer gives 18.7425, which rounds to 18.74.
        return Math.Round(baseRate * multiplier, 2, MidpointRounding.AwayFromZero);
    }
}
