/*
 * Creates a stock item for one company from a MediatR command and returns it as a DTO. It first
 * checks that the unit, alternate unit, group and category it refers to belong to the same
 * company. It then rejects a duplicate name and checks any supplied barcode against the company's
 * barcode rules and existing items. If no barcode was given and the rules generate one, a code is
 * issued. Next it builds the entity, claims the barcode for the new item's id, and saves. The DTO
 * combines the saved entity with the symbols and names of the looked-up unit, group and category.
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

public class CreateStockItemCommandHandler : IRequestHandler<CreateStockItemCommand, StockItemDto>
{
    private readonly IApplicationDbContext _db;

    public CreateStockItemCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<StockItemDto> Handle(CreateStockItemCommand request, CancellationToken cancellationToken)
    {
        // Every lookup also filters by CompanyId, so an id that exists only under another company
        // raises NotFoundException just like an unknown id.
        var unit = await _db.Units.FirstOrDefaultAsync(u => u.Id == request.UnitId && u.CompanyId == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException(nameof(UnitOfMeasure), request.UnitId);

        UnitOfMeasure? altUnit = null;
        if (request.AlternateUnitId is not null)
        {
            // The nullable id is copied into a plain Guid local, and the query compares against
            // that local.
            var altUnitId = request.AlternateUnitId.Value;
            altUnit = await _db.Units.FirstOrDefaultAsync(u => u.Id == altUnitId && u.CompanyId == request.CompanyId, cancellationToken)
                ?? throw new NotFoundException(nameof(UnitOfMeasure), altUnitId);
        }

        StockItemGroup? group = null;
        if (request.ItemGroupId is not null)
        {
            var groupId = request.ItemGroupId.Value;
            group = await _db.StockItemGroups.FirstOrDefaultAsync(g => g.Id == groupId && g.CompanyId == request.CompanyId, cancellationToken)
                ?? throw new NotFoundException(nameof(StockItemGroup), groupId);
        }

        // A category id is only checked for existence here; its name is read again after saving.
        if (request.StockCategoryId is Guid stockCategoryId
            && !await _db.StockCategories.AnyAsync(c => c.Id == stockCategoryId && c.CompanyId == request.CompanyId, cancellationToken))
            throw new NotFoundException("StockCategory", stockCategoryId);

        // Both sides are lowercased, so "Bolt" and "bolt" collide, but the name is not trimmed, so
        // "Bolt " is treated as a different name.
        var exists = await _db.StockItems.AnyAsync(s => s.CompanyId == request.CompanyId && s.Name.ToLower() == request.Name.ToLower(), cancellationToken);
        if (exists) throw new ConflictException($"A stock item named '{request.Name}' already exists.");

        // Barcode rules for this company.
        var barcodeRules = await BarcodeRules.ForCompanyAsync(_db, request.CompanyId, cancellationToken);

        // Barcode handling: normalize a scanned/typed value first, then enforce the form policy.
        var barcode = string.IsNullOrWhiteSpace(request.Barcode) ? null : request.Barcode.Trim();
        // Blank or whitespace-only input became null above, so none of these checks run for it.
        if (barcode is not null)
        {
            // When manual entry isn't allowed, only a barcode already issued for this company
            // and not yet claimed by an item gets through.
            var locked = !barcodeRules.ManualEntryAllowed;
            // The issued-barcode query runs only when manual entry is disallowed; with manual
            // entry allowed, locked stays false and any barcode passes this gate.
            if (locked)
                locked = !await _db.IssuedBarcodes.AnyAsync(
                    b => b.CompanyId == request.CompanyId && b.Code == barcode && b.StockItemId == null, cancellationToken);
            // For example, with manual entry off, a code that was issued but already linked to an
            // item (StockItemId set) still counts as locked.
            if (locked)
                throw new ConflictException(barcodeRules.LockedMessage);

            // Unique per company — a typed/scanned barcode must not already belong to an item.
            var taken = await _db.StockItems
                .IgnoreQueryFilters()
                .AsNoTracking()
                .Where(s => s.CompanyId == request.CompanyId && s.Barcode == barcode)
                .Select(s => new { s.Name, s.IsDeleted })
                .FirstOrDefaultAsync(cancellationToken);
            // Query filters are ignored, so soft-deleted items still hold their barcode, and the
            // message points to the Recycle Bin in that case.
            if (taken is not null)
                throw new ConflictException(
                    $"Barcode '{barcode}' is already used by item '{taken.Name}'{(taken.IsDeleted ? " (in the Recycle Bin)" : "")}.");
        }

        // Normalize aliases server-side too — never trust a pre-joined client string. The
        // same parse+join pass de-duplicates repeats and drops blanks.
        var aliases = StockItemAliasHelper.Parse(StockItemAliasHelper.Format(request.Aliases));
        // excludeStockItemId is null because the new item has no id yet, so every existing item's
        // aliases are compared.
        await StockItemAliasConflictChecker.EnsureNoConflictAsync(_db, request.CompanyId, excludeStockItemId: null, aliases, cancellationToken);

        // No barcode typed but the rules generate one → issue the next in the serial now, before
        // the item is saved.
        if (barcode is null && barcodeRules.Generates)
        {
            // A code is generated only when nothing was typed; a supplied barcode is never
            // replaced, even when the rules generate codes.
            var issued = await BarcodeIssuer.IssueAsync(
                _db, request.CompanyId, request.ItemGroupId, request.StockCategoryId, cancellationToken);
            barcode = issued.Code;
        }

        // The entity is built before the barcode is claimed, because ClaimAsync needs item.Id
        // before the item is added to the context.
        var item = new StockItem(
            request.CompanyId, request.Name, request.UnitId, request.SalesRate, request.PurchaseRate,
            request.OpeningStockQty, request.OpeningStockRate, request.HsnCode, request.GstRatePercent,
            StockItemAliasHelper.Format(request.Aliases), request.PartNumber, barcode, request.AlternateUnitId, request.AlternateUnitConversionFactor,
            request.ItemGroupId, request.IsFavorite);
        item.SetMarketFields(request.UanCode, request.ProductType, request.Category, request.StockCategoryId,
            request.Moq, request.Material, request.NetWeight, request.GrossWeight, request.LeadTime, request.Description);
        StockCostingMethodInfo.TryParseApi(request.CostingMethod, out var costingMethod, out _);
        item.SetCostingMethod(costingMethod);
        // Standard rates are parsed and then formatted again, so the stored JSON follows the
        // formatter's layout rather than the client's raw text.
        item.SetStandardCosts(StockCostingMethodInfo.FormatStandardRates(StockCostingMethodInfo.ParseStandardRates(request.StandardCostsJson)));

        // Claim the barcode — issued above, or entered in this same request — so it's marked issued.
        if (barcode is not null)
            await BarcodeIssuer.ClaimAsync(_db, request.CompanyId, barcode, item.Id, cancellationToken);

        // Pricing limits — MRP and reorder level.
        item.SetRetailLimits(request.Mrp, request.ReorderLevel ?? 0);

        _db.StockItems.Add(item);
        // The reorder level was set above with null turned into 0, so the saved item never holds a
        // null reorder level.
        await _db.SaveChangesAsync(cancellationToken);

        string? categoryName = null;
        // The category name serves two DTO fields: the category name itself, and the fallback when
        // the item's free-text Category is null.
        if (request.StockCategoryId is Guid catId)
            categoryName = (await _db.StockCategories.FirstOrDefaultAsync(c => c.Id == catId && c.CompanyId == request.CompanyId, cancellationToken))?.Name;

        // Aliases are returned parsed from the stored string, so the response shows the same
        // normalized list that was saved.
        return new StockItemDto(item.Id, item.Name, item.UnitId, unit.Symbol, item.HsnCode, item.GstRatePercent,
            item.SalesRate, item.PurchaseRate, item.OpeningStockQty, item.OpeningStockRate, item.OpeningStockQty, item.IsActive,
            StockItemAliasHelper.Parse(item.Aliases),
            item.PartNumber, item.Barcode, item.AlternateUnitId, altUnit?.Symbol, item.AlternateUnitConversionFactor,
            item.ItemGroupId, group?.Name, item.IsFavorite, item.Category ?? categoryName, item.StockCategoryId, categoryName,
            item.ProductType, item.UanCode, item.Moq, item.Material, item.NetWeight, item.GrossWeight, item.LeadTime, item.Description,
            null, item.CostingMethod, item.StandardCostsJson, item.Mrp, item.ReorderLevel);
    }
}
