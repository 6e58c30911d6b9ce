/*
 * Updates one stock item within a company and returns it as a StockItemDto. Handle runs its checks
 * first: alternate unit against base unit, a case-insensitive unique name, the company's barcode
 * rules, alias conflicts, and that any referenced unit, group and category exist in the company.
 * Any failed check throws a NotFound, Conflict or validation exception before the item is changed.
 * It then applies the setters, saves once, and builds the DTO from the saved entity and the
 * looked-up unit, group and category.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Inventory.Barcodes;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Inventory.Commands;

public class UpdateStockItemCommandHandler : IRequestHandler<UpdateStockItemCommand, StockItemDto>
{
    private readonly IApplicationDbContext _db;

    public UpdateStockItemCommandHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<StockItemDto> Handle(UpdateStockItemCommand request, CancellationToken cancellationToken)
    {
        // Matching on both Id and CompanyId means an id from another company gives NotFound. Unit
        // and ItemGroup are included because the DTO reads item.Unit?.Symbol.
        var item = await _db.StockItems.Include(s => s.Unit).Include(s => s.ItemGroup)
            .FirstOrDefaultAsync(s => s.Id == request.Id && s.CompanyId == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException(nameof(StockItem), request.Id);

        // Compares against the item's stored UnitId, since this handler never changes the base
        // unit.
        if (request.AlternateUnitId == item.UnitId)
        {
            throw new BranoRel.Shared.Exceptions.ValidationAppException(new Dictionary<string, string[]>
            {
                ["AlternateUnitId"] = new[] { "The alternate unit must be different from the base unit." }
            });
        }

        // Lowercases both sides and skips the item itself, so renaming "Bolt" to "BOLT" on the
        // same item passes while another item named "bolt" conflicts. Unlike the barcode owner
        // lookup below, this runs with the default query filters.
        var duplicateName = await _db.StockItems.AnyAsync(
            s => s.Id != request.Id && s.CompanyId == request.CompanyId
                && s.Name.ToLower() == request.Name.ToLower(), cancellationToken);
        if (duplicateName)
        {
            throw new ConflictException($"A stock item named '{request.Name}' already exists.");
        }

        // Barcodes: a manual tag may be set or cleared, but a system-generated one is permanent.
        // A non-empty request barcode that differs from the item's current one must not be used
        // by any other item of the company, including items in the Recycle Bin.
        var rules = await BarcodeRules.ForCompanyAsync(_db, request.CompanyId, cancellationToken);
        // Whitespace-only input becomes null and other input is trimmed, so "  " means no barcode
        // and " AB12 " becomes "AB12".
        var requestedBarcode = string.IsNullOrWhiteSpace(request.Barcode) ? null : request.Barcode.Trim();
        var currentBarcode = item.Barcode?.Trim();
        if (rules.Generates)
        {
            // A generating company locks the field: blanking it keeps the current value, and an
            // item without a tag may only take an issued code that no item holds yet.
            if (requestedBarcode == null)
            {
                // A blank request keeps the current tag; an item with no tag stays without one.
                requestedBarcode = string.IsNullOrEmpty(currentBarcode) ? null : currentBarcode;
            }
            else if (!string.Equals(currentBarcode, requestedBarcode, StringComparison.OrdinalIgnoreCase)
                && (!string.IsNullOrEmpty(currentBarcode)
                    || !await _db.IssuedBarcodes.AnyAsync(
                        b => b.CompanyId == request.CompanyId && b.Code == requestedBarcode
                            && b.StockItemId == null, cancellationToken)))
            {
                // Thrown when the request differs from the current tag and either the item already
                // has a tag, or no unassigned issued code equals the requested value. For example,
                // changing "X1" to "X2" fails, while an untagged item taking an issued, unassigned
                // code passes.
                throw new ConflictException(rules.LockedMessage);
            }
        }
        // Only a value that differs from the current one, ignoring case, is checked for other
        // owners.
        if (requestedBarcode != null
            && !string.Equals(currentBarcode, requestedBarcode, StringComparison.OrdinalIgnoreCase))
        {
            // IgnoreQueryFilters lets soft-deleted items count as owners; the projection reads
            // only the name and the deleted flag for the message.
            var barcodeOwner = await _db.StockItems.IgnoreQueryFilters().AsNoTracking()
                .Where(s => s.Id != request.Id && s.CompanyId == request.CompanyId
                    && s.Barcode == requestedBarcode)
                .Select(s => new { s.Name, s.IsDeleted })
                .FirstOrDefaultAsync(cancellationToken);
            if (barcodeOwner != null)
            {
                throw new ConflictException(
                    $"Barcode '{requestedBarcode}' is already used by item '{barcodeOwner.Name}'{(barcodeOwner.IsDeleted ? " (in the Recycle Bin)" : "")}.");
            }
        }

        // A system-generated tag can not be changed or blanked. Any other tag may still be
        // cleared or replaced.
        if (!string.IsNullOrEmpty(currentBarcode)
            && !string.Equals(currentBarcode, requestedBarcode, StringComparison.OrdinalIgnoreCase)
            && await BarcodeIssuer.IsIssuedToItemAsync(_db, request.CompanyId, currentBarcode,
                item.Id, cancellationToken))
        {
            // This check runs whatever rules.Generates says, so a tag issued to this item blocks
            // any change or removal even for a company that no longer generates tags.
            throw new ConflictException(
                $"Barcode '{currentBarcode}' was generated by the system for this item and is permanent - it can not be changed or removed.");
        }

        if (requestedBarcode != null)
        {
            // Called whenever a barcode remains, including an unchanged one, and before the single
            // SaveChangesAsync below.
            await BarcodeIssuer.ClaimAsync(
                _db, request.CompanyId, requestedBarcode, item.Id, cancellationToken);
        }

        // Formatting then parsing yields the same alias list that SetIdentifiers stores, so the
        // conflict check sees exactly what will be saved.
        var aliases = StockItemAliasHelper.Parse(StockItemAliasHelper.Format(request.Aliases));
        await StockItemAliasConflictChecker.EnsureNoConflictAsync(
            _db, request.CompanyId, request.Id, aliases, cancellationToken);

        Domain.Entities.Inventory.UnitOfMeasure? altUnit = null;
        // The unit is checked only when supplied; altUnit is kept so the DTO can report its
        // symbol.
        if (request.AlternateUnitId is { } altUnitId)
        {
            altUnit = await _db.Units.FirstOrDefaultAsync(
                u => u.Id == altUnitId && u.CompanyId == request.CompanyId, cancellationToken)
                ?? throw new NotFoundException("UnitOfMeasure", altUnitId);
        }

        StockItemGroup? group = null;
        if (request.ItemGroupId is { } groupId)
        {
            group = await _db.StockItemGroups.FirstOrDefaultAsync(
                g => g.Id == groupId && g.CompanyId == request.CompanyId, cancellationToken)
                ?? throw new NotFoundException(nameof(StockItemGroup), groupId);
        }

        // Only existence is checked here; the category name is read after saving.
        if (request.StockCategoryId is { } stockCategoryId
            && !await _db.StockCategories.AnyAsync(
                c => c.Id == stockCategoryId && c.CompanyId == request.CompanyId, cancellationToken))
        {
            throw new NotFoundException("StockCategory", stockCategoryId);
        }

        // Every setter runs after all checks have passed, so a validation failure throws before
        // the item's fields change.
        item.Rename(request.Name);
        item.SetRates(request.SalesRate, request.PurchaseRate);
        item.SetTaxDetails(request.HsnCode, request.GstRatePercent);
        item.SetIdentifiers(StockItemAliasHelper.Format(request.Aliases), request.PartNumber,
            requestedBarcode);
        item.SetAlternateUnit(request.AlternateUnitId, request.AlternateUnitConversionFactor);
        item.SetItemGroup(request.ItemGroupId);
        // Each of the two values falls back to the stored one when null. For example, Mrp 120 with
        // ReorderLevel null calls SetRetailLimits(120, item.ReorderLevel).
        if (request.Mrp != null || request.ReorderLevel != null)
        {
            item.SetRetailLimits(request.Mrp ?? item.Mrp, request.ReorderLevel ?? item.ReorderLevel);
        }
        if (request.IsFavorite != null)
        {
            item.SetIsFavorite(request.IsFavorite.Value);
        }
        if (request.IsActive != null)
        {
            if (request.IsActive.Value) item.Activate(); else item.Deactivate();
        }

        // Costing: switch the method and/or replace the standard rates; null leaves the item's
        // current setting untouched.
        if (request.CostingMethod != null)
        {
            StockCostingMethodInfo.TryParseApi(request.CostingMethod, out StockCostingMethod? costingMethod, out _);
            item.SetCostingMethod(costingMethod);
        }
        if (request.StandardCostsJson != null)
        {
            // Parsing and re-formatting rewrites the JSON in the form FormatStandardRates
            // produces.
            item.SetStandardCosts(StockCostingMethodInfo.FormatStandardRates(
                StockCostingMethodInfo.ParseStandardRates(request.StandardCostsJson)));
        }
        // Unlike Mrp and ReorderLevel, these fields are always overwritten, so a null in the
        // request clears them.
        item.SetMarketFields(request.UanCode, request.ProductType, request.Category, request.StockCategoryId,
            request.Moq, request.Material, request.NetWeight, request.GrossWeight, request.LeadTime,
            request.Description);
        // All changes from the checks and setters above are saved in this one call.
        await _db.SaveChangesAsync(cancellationToken);

        string? catName = null;
        if (item.StockCategoryId is { } catId)
        {
            // The category is looked up by id within the company, and only after
            // saving, so it reflects the id just stored.
            catName = (await _db.StockCategories.FirstOrDefaultAsync(
                c => c.Id == catId && c.CompanyId == request.CompanyId, cancellationToken))?.Name;
        }

        // Built from the entity after saving. The alternate unit and group names come from the
        // lookups above, so they are null when no id was supplied.
        return new StockItemDto(
            item.Id, item.Name, item.UnitId, item.Unit?.Symbol,
            item.HsnCode, item.GstRatePercent,
            item.SalesRate, item.PurchaseRate,
            item.OpeningStockQty, item.OpeningStockRate, item.OpeningStockQty,
            item.IsActive,
            Aliases: StockItemAliasHelper.Parse(item.Aliases),
            PartNumber: item.PartNumber, Barcode: item.Barcode,
            AlternateUnitId: item.AlternateUnitId, AlternateUnitSymbol: altUnit?.Symbol,
            AlternateUnitConversionFactor: item.AlternateUnitConversionFactor,
            ItemGroupId: item.ItemGroupId, ItemGroupName: group?.Name,
            IsFavorite: item.IsFavorite,
            // The free-text Category column, falling back to the linked stock category's name.
            Category: item.Category ?? catName,
            StockCategoryId: item.StockCategoryId, StockCategoryName: catName,
            ProductType: item.ProductType, UanCode: item.UanCode,
            Moq: item.Moq, Material: item.Material,
            NetWeight: item.NetWeight, GrossWeight: item.GrossWeight,
            LeadTime: item.LeadTime, Description: item.Description,
            CostingMethod: item.CostingMethod, StandardCostsJson: item.StandardCostsJson,
            Mrp: item.Mrp, ReorderLevel: item.ReorderLevel);
    }
}
