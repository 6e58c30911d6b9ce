/*
 * Saves a batch of stock level edits for one company as all-or-nothing. The batch is checked
 * first: an empty batch returns 0, and more than 20,000 rows or a repeated item id is rejected.
 * The matching items are then loaded in one tracked query and SetStockLevels is applied to each
 * row, with every failure collected. Changes are saved only if no row failed, and the row count is
 * returned.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Inventory;

/// <summary>One edited row: ids plus the three level fields.</summary>
public sealed record StockLevelUpdate(
    Guid StockItemId, decimal ReorderLevel, decimal MinimumStock, decimal ReorderQuantity);

/// <summary>
/// Batch save of the Stock Levels grid (Items → Stock Levels). Each row is
/// checked by SetStockLevels; items missing from this company are reported,
/// never silently ignored.
/// </summary>
public record SaveStockLevelsCommand(
    Guid CompanyId, IReadOnlyList<StockLevelUpdate> Items) : IRequest<int>, ICompanyScopedRequest;

public class SaveStockLevelsCommandHandler : IRequestHandler<SaveStockLevelsCommand, int>
{
    private readonly IApplicationDbContext _db;
    public SaveStockLevelsCommandHandler(IApplicationDbContext db) { _db = db; }

    public async Task<int> Handle(SaveStockLevelsCommand request, CancellationToken ct)
    {
        // A null Items list is treated as empty and returns 0 without touching the database.
        var rows = request.Items ?? Array.Empty<StockLevelUpdate>();
        if (rows.Count == 0) return 0;
        if (rows.Count > 20_000)
            throw Bad("Items", "Save at most 20,000 items at a time.");
        // Duplicates are refused up front; otherwise two rows for one item would both apply and
        // the later one would silently win.
        if (rows.GroupBy(r => r.StockItemId).Any(g => g.Count() > 1))
            throw Bad("Items", "An item is listed twice.");

        var ids = rows.Select(r => r.StockItemId).ToList();
        // The query is tracked, because SetStockLevels changes these entities and SaveChangesAsync
        // persists them. The CompanyId filter makes ids belonging to another company show up as
        // not found.
        var products = await _db.StockItems
            .Where(s => s.CompanyId == request.CompanyId && ids.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, ct);

        var errors = new List<string>();
        foreach (var row in rows)
        {
            if (!products.TryGetValue(row.StockItemId, out var product))
            {
                errors.Add("An item was not found in this company (deleted?).");
                continue;
            }
            try
            {
                product.SetStockLevels(
                    row.ReorderLevel, row.MinimumStock, row.ReorderQuantity);
            }
            catch (ArgumentOutOfRangeException ex)
            {
                // ArgumentOutOfRangeException.Message ends with " (Parameter 'name')". Splitting
                // on it keeps only the text before it, so "X (Parameter 'y')" becomes "X".
                errors.Add($"{product.Name}: {ex.Message.Split(" (Parameter", StringSplitOptions.None)[0]}");
            }
        }

        // Distinct collapses the repeated not-found message into one, and Take caps the list at 50
        // entries.
        if (errors.Count > 0)
            throw new ValidationAppException(new Dictionary<string, string[]>
            {
                ["Items"] = errors.Distinct().Take(50).ToArray()
            });

        // This line is reached only when every row passed, so a single bad row means nothing is
        // saved.
        await _db.SaveChangesAsync(ct);
        return rows.Count;
    }

    /// <summary>
    /// Wraps one message under one field in the same error shape that the per-row validation
    /// throws.
    /// </summary>
    private static ValidationAppException Bad(string field, string message)
        => new(new Dictionary<string, string[]> { [field] = new[] { message } });
}
