using System.Text.Json;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.PriceLists.Dtos;
using BranoRel.Domain.Entities.Inventory;

namespace BranoRel.Application.Features.PriceLists.Commands;

/// <summary>
/// Handler for the Matrix-based Price List Save command.
/// Replaces the list's items (deletes existing items, inserts the new set) with batch processing.
/// </summary>
public class SavePriceListMatrixCommandHandler : IRequestHandler<SavePriceListMatrixCommand, PriceListDto>
{
    private readonly IApplicationDbContext _context;

    public SavePriceListMatrixCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<PriceListDto> Handle(SavePriceListMatrixCommand command, CancellationToken cancellationToken)
    {
        var req = command.Request;

        // Serialize matrix slabs list
        var slabsJson = JsonSerializer.Serialize(req.Slabs ?? []);

        // 1. Find or create PriceList Header
        PriceList? priceList = null;
        // An empty Guid is treated like no id, falling back to the company's newest active list.
        if (command.PriceListId.HasValue && command.PriceListId.Value != Guid.Empty)
        {
            priceList = await _context.PriceLists
                .FirstOrDefaultAsync(p => p.CompanyId == command.CompanyId && p.Id == command.PriceListId.Value, cancellationToken);
        }

        // When the given id is not found for this company, the newest active list is overwritten
        // instead of creating a new one.
        if (priceList == null)
        {
            // Fetch most recently created active list or create new
            priceList = await _context.PriceLists
                .Where(p => p.CompanyId == command.CompanyId && p.IsActive)
                .OrderByDescending(p => p.CreatedAtUtc)
                .FirstOrDefaultAsync(cancellationToken);
        }

        bool isNew = priceList == null;
        if (priceList == null)
        {
            priceList = new PriceList(
                command.CompanyId,
                string.IsNullOrWhiteSpace(req.Name) ? "Standard B2B Slabs Matrix" : req.Name,
                slabsJson,
                req.StartDate,
                req.EndDate,
                req.IsActive);

            _context.PriceLists.Add(priceList);
        }
        else
        {
            priceList.Update(
                string.IsNullOrWhiteSpace(req.Name) ? priceList.Name : req.Name,
                slabsJson,
                req.StartDate,
                req.EndDate,
                req.IsActive);
        }

        // Apply tier renames to the customer assignments linked to this list
        if (!isNew && req.SlabRenames != null && req.SlabRenames.Count > 0)
        {
            foreach (var (oldName, newName) in req.SlabRenames)
            {
                var trimmedOldName = oldName?.Trim();
                var trimmedNewName = newName?.Trim();
                if (!string.IsNullOrWhiteSpace(trimmedOldName) && !string.IsNullOrWhiteSpace(trimmedNewName))
                {
                    var linkedAssignments = await _context.CustomerPriceListAssignments
                        .Where(a => a.PriceListId == priceList.Id && a.SlabName.ToLower() == trimmedOldName.ToLower())
                        .ToListAsync(cancellationToken);

                    foreach (var assignment in linkedAssignments)
                    {
                        assignment.Update(trimmedNewName, assignment.StartDate, assignment.EndDate, assignment.IsActive, assignment.PriceListId);
                    }
                }
            }
        }

        // Header and renames are saved before the item delete, so a failure in the later steps
        // leaves the header updated while items may be partly replaced.
        await _context.SaveChangesAsync(cancellationToken);

        // 2. Remove all existing PriceListItems of this list
        // To prevent database timeouts with large slab counts / row counts, we utilize database-level ExecuteDeleteAsync
        // and batch-synchronizing rows in blocks of 1000 items each.

        try
        {
            // Runs directly in the database and bypasses the change tracker, so items already
            // tracked in this context are not marked deleted.
            await _context.PriceListItems
                .Where(i => i.PriceListId == priceList.Id)
                .ExecuteDeleteAsync(cancellationToken);
        }
        catch (InvalidOperationException)
        {
            // Fallback for providers where ExecuteDeleteAsync is not supported
            var oldItems = await _context.PriceListItems
                .Where(i => i.PriceListId == priceList.Id)
                .ToListAsync(cancellationToken);
            _context.PriceListItems.RemoveRange(oldItems);
            await _context.SaveChangesAsync(cancellationToken);
        }

        // 3. Create and insert all active new items in safe batches of 1000
        const int batchSize = 1000;
        // A null row list is treated as empty, so saving with no rows still deletes every existing
        // item of the list.
        var rows = req.Rows ?? [];

        // Deduplicate incoming rows and rates: Fold duplicate rows of the same stock item (e.g. from multi-warehouse splits or independent grid rows)
        // Merge all unique slab rates (multiple valid custom tiers auto-merge fully!)
        var incomingDict = rows
            .Where(r => r.StockItemId != Guid.Empty && r.SlabRates != null)
            .GroupBy(r => r.StockItemId)
            .ToDictionary(
                g => g.Key,
                g =>
                {
                    // Case-insensitive keys mean two rows for the same item carrying "Retail" and
                    // "retail" fold into one rate; the later row's value overwrites the earlier
                    // one.
                    var mergedRates = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
                    foreach (var rateRow in g)
                    {
                        if (rateRow.SlabRates != null)
                        {
                            foreach (var kvp in rateRow.SlabRates)
                            {
                                var trimmedSlabName = kvp.Key?.Trim();
                                if (!string.IsNullOrWhiteSpace(trimmedSlabName))
                                {
                                    mergedRates[trimmedSlabName] = kvp.Value;
                                }
                            }
                        }
                    }
                    return mergedRates;
                });

        // Create a case-insensitive, unique HashSet to track and prevent any duplicate active slab names for the same item (SQL unique constraint index protection)
        var uniqueItemSlabSet = new HashSet<(Guid itemId, string normalizedSlabName)>();

        var newItems = new List<PriceListItem>();
        foreach (var (stockItemId, slabRates) in incomingDict)
        {
            foreach (var (slabKey, rate) in slabRates)
            {
                // Only insert rate entries that correspond to an active slab name in our master list
                if (req.Slabs == null || req.Slabs.Any(s => s.Equals(slabKey, StringComparison.OrdinalIgnoreCase)))
                {
                    // Stores the name spelled as in the master slab list rather than as typed in
                    // the row, keeping item slab names consistent with the header.
                    var canonicalSlab = req.Slabs?.FirstOrDefault(s => s.Equals(slabKey, StringComparison.OrdinalIgnoreCase)) ?? slabKey.Trim();
                    // Key uses the upper-cased canonical name so "Gold" and "gold " collapse to
                    // one entry; the first one seen wins and later duplicates are dropped.
                    var key = (stockItemId, canonicalSlab.ToUpperInvariant());
                    
                    // Only insert if this exact item-slab combination does not already exist (prevents PK/Unique constraint violation)
                    if (uniqueItemSlabSet.Add(key))
                    {
                        newItems.Add(new PriceListItem(
                            priceList.Id,
                            stockItemId,
                            canonicalSlab,
                            Math.Max(0m, rate)));
                    }
                }
            }
        }

        if (newItems.Count > 0)
        {
            // Each batch of 1000 is saved separately; 2500 items means saves of 1000, 1000 and
            // 500, and a failure midway leaves earlier batches committed.
            for (var i = 0; i < newItems.Count; i += batchSize)
            {
                var chunk = newItems.Skip(i).Take(batchSize).ToList();
                _context.PriceListItems.AddRange(chunk);
                await _context.SaveChangesAsync(cancellationToken);
            }
        }

        return new PriceListDto(
            priceList.Id,
            priceList.CompanyId,
            priceList.Name,
            priceList.StartDate,
            priceList.EndDate,
            priceList.IsActive,
            priceList.GetSlabs(),
            newItems.Select(i => i.StockItemId).Distinct().Count());
    }
}
