using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Inventory;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Inventory.Commands
{
    /// <summary>
    /// One spreadsheet line: a single component of one BOM. OutputQuantity is read only from the
    /// first row of each BOM's group.
    /// </summary>
    public record ImportBomRowInput(
        string FinishedGoodName,
        string BomName,
        decimal OutputQuantity,
        string ComponentItemName,
        decimal ComponentQuantity,
        string? Notes = null);

    /// <param name="TotalBomsUpdated">How many existing BOMs were replaced by a re-import (matched by finished good + BOM name).</param>
    public record ImportBomsResultDto(
        int TotalBomsCreated,
        int TotalComponentsAdded,
        List<string> Warnings,
        int TotalBomsUpdated = 0);

    /// <summary>
    /// Bulk import of Bills of Materials from a spreadsheet. Items are matched by name, ignoring case and surrounding
    /// whitespace (any missing ones are surfaced as warnings).
    /// If a BOM with the same finished good and BOM name already exists it is replaced by the sheet (components not in the sheet are
    /// removed) rather than duplicated.
    /// </summary>
    public record ImportBomsFromExcelCommand(Guid CompanyId, List<ImportBomRowInput> Rows) : IRequest<ImportBomsResultDto>, ICompanyScopedRequest;

    public class ImportBomsFromExcelCommandHandler
        : IRequestHandler<ImportBomsFromExcelCommand, ImportBomsResultDto>
    {
        private readonly IApplicationDbContext _db;

        public ImportBomsFromExcelCommandHandler(IApplicationDbContext db)
        {
            _db = db;
        }

        public async Task<ImportBomsResultDto> Handle(ImportBomsFromExcelCommand request, CancellationToken cancellationToken)
        {
            var warnings = new List<string>();

            if (request.Rows == null || request.Rows.Count == 0)
                return new ImportBomsResultDto(0, 0, new() { "No rows provided for import." });

            var stockItems    = await _db.StockItems.Where(s => s.CompanyId == request.CompanyId).ToListAsync(cancellationToken);
            // Names that collide after trimming and lower-casing keep the first item loaded, so
            // later duplicates can never be matched.
            var stockItemByName = stockItems.GroupBy(s => s.Name.Trim().ToLowerInvariant()).ToDictionary(g => g.Key, g => g.First());

            var existingBoms = await _db.BillOfMaterials
                .Include(b => b.Components)
                .Where(b => b.CompanyId == request.CompanyId)
                .ToListAsync(cancellationToken);

            var bomsUpdated = 0;

            // Duplicate finished-good+BOM-name rows fold into one BOM; lines the sheet repeats for an already-existing
            // BOM replace its recipe (handled when that BOM is met below, not during grouping).
            var bomGroups = request.Rows
                .Where(r => !string.IsNullOrWhiteSpace(r.FinishedGoodName) && !string.IsNullOrWhiteSpace(r.ComponentItemName))
                .GroupBy(r => (FinishedGood: r.FinishedGoodName.Trim().ToLowerInvariant(), BomName: (string.IsNullOrWhiteSpace(r.BomName) ? "Standard BOM" : r.BomName.Trim()).ToLowerInvariant()))
                .Select(g => g.GroupBy(r => (FinishedGood: g.First().FinishedGoodName.Trim(), BomName: string.IsNullOrWhiteSpace(g.First().BomName) ? "Standard BOM" : g.First().BomName.Trim())).First());

            var bomsCreated = 0;
            var componentsAdded = 0;

            foreach (var group in bomGroups)
            {
                // The group key is trimmed but not lower-cased, so it is lowered here to match the
                // dictionary keys.
                if (!stockItemByName.TryGetValue(group.Key.FinishedGood.ToLowerInvariant(), out var finishedGoodItem))
                {
                    warnings.Add($"Finished good item '{group.Key.FinishedGood}' not found in stock masters. Skipped.");
                    continue;
                }

                // A zero or negative output quantity falls back to 1. For example, a first row
                // with 0 produces a BOM that outputs 1 unit.
                var outputQuantity = group.First().OutputQuantity > 0 ? group.First().OutputQuantity : 1;

                var existing = existingBoms.FirstOrDefault(b =>
                    b.StockItemId == finishedGoodItem.Id &&
                    string.Equals(b.Name.Trim(), group.Key.BomName, StringComparison.OrdinalIgnoreCase));

                // A new BOM becomes the default only when the finished good has no default BOM
                // yet, including ones created earlier in this import.
                var bom = existing ?? new BillOfMaterial(
                    companyId: request.CompanyId,
                    stockItemId: finishedGoodItem.Id,
                    name: group.Key.BomName,
                    outputQuantity: outputQuantity,
                    unitId: finishedGoodItem.UnitId,
                    isDefault: !existingBoms.Any(b => b.StockItemId == finishedGoodItem.Id && b.IsDefault));

                // Validate every row's component once, before touching the BOM, so re-imports that keep no valid lines
                // never wipe a BOM out from under its warning.
                var validComponents = new List<(Guid ComponentStockItemId, decimal ComponentQuantity, Guid UnitId, string? Notes)>();
                foreach (var row in group)
                {
                    var componentKey = row.ComponentItemName.Trim().ToLowerInvariant();
                    if (!stockItemByName.TryGetValue(componentKey, out var componentItem))
                    {
                        warnings.Add($"Component item '{row.ComponentItemName}' not found for finished good '{group.Key.FinishedGood}'. Skipped component.");
                        continue;
                    }
                    // Rows with zero or negative quantity are dropped silently, with no warning.
                    if (row.ComponentQuantity <= 0) continue;
                    if (componentItem.Id == finishedGoodItem.Id)
                    {
                        warnings.Add($"'{group.Key.FinishedGood}' cannot be a component of itself. Skipped component.");
                        continue;
                    }

                    validComponents.Add((componentItem.Id, row.ComponentQuantity, componentItem.UnitId, row.Notes));
                }

                // A group left with no valid components never creates a new BOM and leaves an
                // existing one untouched.
                if (validComponents.Count == 0)
                {
                    if (existing != null)
                        warnings.Add($"BOM '{group.Key.BomName}' of '{group.Key.FinishedGood}' was left unchanged: the sheet has no usable component for it.");
                    continue;
                }

                // This snapshot is taken before clearing, so the components added afterwards can
                // be told apart from the ones the BOM already held.
                var componentsBefore = bom.Components.ToHashSet();

                if (existing != null)
                {
                    // The sheet is the source of truth for this BOM: refresh its header and drop components it no longer lists.
                    existing.UpdateHeader(existing.Name, outputQuantity, existing.IsDefault);
                    // Clearing happens only after validation has passed, so a failed group never
                    // empties a stored BOM.
                    existing.ClearComponents();
                    bomsUpdated++;
                }

                // Add (or re-add) the rows' components.
                foreach (var c in validComponents)
                    bom.AddComponent(c.ComponentStockItemId, c.ComponentQuantity, c.UnitId, c.Notes);

                // Explicitly persist components added to an existing BOM; a BOM created below persists wholesale.
                if (existing != null)
                    foreach (var added in bom.Components.Where(c => !componentsBefore.Contains(c)))
                        _db.BillOfMaterialComponents.Add(added);

                // This counts every valid row, including the ones that re-add components an
                // existing BOM already had.
                componentsAdded += validComponents.Count;

                if (existing == null)
                {
                    _db.BillOfMaterials.Add(bom);
                    // Adding the new BOM here lets a later group with the same finished good see
                    // it for the default check and for matching.
                    existingBoms.Add(bom);
                    bomsCreated++;
                }
            }

            // When nothing was created or updated there is nothing to save, and only the warnings
            // are returned.
            if (bomsCreated > 0 || bomsUpdated > 0)
                await _db.SaveChangesAsync(cancellationToken);

            return new ImportBomsResultDto(bomsCreated, componentsAdded, warnings, bomsUpdated);
        }
    }
}
