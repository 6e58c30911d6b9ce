/*
 * Applies corrections from uploaded spreadsheet rows to one company's existing master records.
 * Handle fills in missing record ids by name, then ApplyCoreAsync picks a per-type routine from
 * the trimmed master-type text. Handle is the only place that saves. Each routine loads the
 * company's records into a dictionary keyed by id and matches each row by its Record ID cell. It
 * changes a field only where the cell is non-blank, and most fields also only when the value
 * differs. All routines share one result object that counts updated records, counts auto-created
 * masters and collects warnings. The stock item and ledger routines may add new categories, item
 * groups, units or account groups to the context as they go.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.MasterImport.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.MasterImport.Commands;

/// <summary>
/// Holds only the database context, so every edit and every added master stays pending in that
/// context until Handle calls SaveChangesAsync.
/// </summary>
public class ApplyMasterCorrectionsCommandHandler : IRequestHandler<ApplyMasterCorrectionsCommand, ApplyMasterCorrectionsResultDto>
{
    private readonly IApplicationDbContext _db;

    public ApplyMasterCorrectionsCommandHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// A result with Success false returns before any save, so nothing is written. In this class
    /// only the unsupported-type branch of ApplyCoreAsync sets that flag.
    /// </summary>
    public async Task<ApplyMasterCorrectionsResultDto> Handle(ApplyMasterCorrectionsCommand request, CancellationToken ct)
    {
        // Rows without a record id are matched to their existing master by name
        // (an id already present is kept).
        var rows = await MasterRowMatcher.FillIdsByNameAsync(
            _db, request.CompanyId, request.MasterType ?? string.Empty, request.Rows, ct);

        // A null MasterType becomes an empty string, which matches no branch and comes back as the
        // unsupported-type result.
        var result = await ApplyCoreAsync(request.CompanyId, request.MasterType ?? string.Empty, rows, ct);
        if (!result.Success)
        {
            return result;
        }

        // One save writes the field edits, the auto-created masters and any barcode register
        // changes together.
        await _db.SaveChangesAsync(ct);

        // The message is built only after a successful save. For example, 3 updated items and 1
        // new category give "Successfully applied corrections to 3 record(s). Auto-created 1
        // master entry/entries."
        result.Message = $"Successfully applied corrections to {result.RecordsUpdated} record(s). " +
                         $"Auto-created {result.MastersCreated} master entry/entries.";
        return result;
    }

    /// <summary>
    /// Validates the type and applies the corrections to the current context, saving nothing.
    /// The import preview reuses this to work out exactly what each uploaded row would
    /// change - collecting the warnings - without touching the database. Ids must already
    /// be resolved on the rows.
    /// </summary>
    internal async Task<ApplyMasterCorrectionsResultDto> ApplyCoreAsync(
        Guid companyId,
        string masterTypeRaw,
        List<Dictionary<string, string>> rows,
        CancellationToken ct)
    {
        // The arguments are packed into a command and read back from it. The rows are then handed
        // to the routines with the null-forgiving operator.
        var request = new ApplyMasterCorrectionsCommand(companyId, masterTypeRaw, rows);
        // Trimming plus case-insensitive comparison lets " ledgers " reach the same routine as
        // "Ledgers".
        var masterType = (request.MasterType ?? string.Empty).Trim();

        var result = new ApplyMasterCorrectionsResultDto { Success = true };

        // Each branch accepts two spellings. For example, "Products" runs the stock item routine
        // and "Customers" runs the ledger routine.
        if (masterType.Equals("StockItems", StringComparison.OrdinalIgnoreCase) || masterType.Equals("Products", StringComparison.OrdinalIgnoreCase))
        {
            await ApplyStockItemsAsync(request.CompanyId, request.Rows!, result, ct);
        }
        else if (masterType.Equals("Ledgers", StringComparison.OrdinalIgnoreCase) || masterType.Equals("Customers", StringComparison.OrdinalIgnoreCase))
        {
            await ApplyLedgersAsync(request.CompanyId, request.Rows!, result, ct);
        }
        else if (masterType.Equals("StockCategories", StringComparison.OrdinalIgnoreCase) || masterType.Equals("Categories", StringComparison.OrdinalIgnoreCase))
        {
            await ApplyStockCategoriesAsync(request.CompanyId, request.Rows!, result, ct);
        }
        else if (masterType.Equals("StockItemGroups", StringComparison.OrdinalIgnoreCase) || masterType.Equals("ItemGroups", StringComparison.OrdinalIgnoreCase))
        {
            await ApplyStockItemGroupsAsync(request.CompanyId, request.Rows!, result, ct);
        }
        else if (masterType.Equals("Units", StringComparison.OrdinalIgnoreCase))
        {
            await ApplyUnitsAsync(request.CompanyId, request.Rows!, result, ct);
        }
        else if (masterType.Equals("AccountGroups", StringComparison.OrdinalIgnoreCase))
        {
            await ApplyAccountGroupsAsync(request.CompanyId, request.Rows!, result, ct);
        }
        else
        {
            // The message echoes the trimmed type. No rows are read, and both counters stay at
            // zero.
            result.Success = false;
            result.Message = $"Unsupported master type: '{masterType}'.";
            return result;
        }

        return result;
    }

    // ---------- Helper functions to read Excel column header options ----------

    private static string GetVal(Dictionary<string, string> row, params string[] keys)
    {
        // Keys are tried in the caller's priority order, and for each key every header is scanned.
        // A header matches if it equals the key ignoring case after trimming, after removing
        // spaces, or after removing underscores. For example, "Item Code" matches "ItemCode", and
        // "Record_ID" matches "RecordId".
        foreach (var k in keys)
        {
            foreach (var rowKey in row.Keys)
            {
                if (rowKey.Trim().Equals(k.Trim(), StringComparison.OrdinalIgnoreCase) ||
                    rowKey.Replace(" ", "").Equals(k.Replace(" ", ""), StringComparison.OrdinalIgnoreCase) ||
                    rowKey.Replace("_", "").Equals(k.Replace("_", ""), StringComparison.OrdinalIgnoreCase))
                {
                    // A matching header with a blank cell does not end the search. Later headers
                    // and later keys may still supply a value.
                    if (!string.IsNullOrWhiteSpace(row[rowKey]))
                    {
                        var val = row[rowKey].Trim();
                        // Treat placeholder "N/A" as empty to avoid accidental state/group assignment
                        if (val.Equals("N/A", StringComparison.OrdinalIgnoreCase) || val.Equals("NA", StringComparison.OrdinalIgnoreCase))
                        {
                            // This skips only the current header. Another matching header, or a
                            // later key, can still supply a real value for the same field.
                            continue;
                        }
                        return val;
                    }
                }
            }
        }
        // Returns an empty string rather than null, so callers can test it with Length or
        // IsNullOrWhiteSpace.
        return string.Empty;
    }

    private static Guid? ParseId(Dictionary<string, string> row)
    {
        // Accepts five spellings of the id header. A blank or non-GUID value gives null, and every
        // Apply routine skips such a row.
        var s = GetVal(row, "Record ID", "RecordId", "Id", "ID", "Internal ID");
        return Guid.TryParse(s, out var id) ? id : null;
    }

    private static decimal? ParseDecimal(string? val)
    {
        // The invariant culture is tried first with NumberStyles.Any, so "1,234.50" reads as
        // 1234.50 and "(5)" reads as -5. The current culture is the fallback. Text that neither
        // accepts gives null, which every caller treats as "leave unchanged".
        if (string.IsNullOrWhiteSpace(val)) return null;
        if (decimal.TryParse(val, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d)) return d;
        if (decimal.TryParse(val, out var d2)) return d2;
        return null;
    }

    /// <summary>
    /// The reason a row's Barcode cell cannot be applied to its item, or null when it can.
    /// Only reached with a non-empty Barcode that actually differs from the item's current
    /// one. When the company generates barcodes the system owns them, so the cell is left
    /// alone. A barcode owned by another item is refused too, never silently adopted.
    /// </summary>
    private static string? BarcodeChangeRefusal(
        Features.Inventory.Barcodes.BarcodeRules rules,
        StockItem item,
        string barcode,
        Dictionary<string, Guid> owners,
        Dictionary<string, IssuedBarcode> register)
    {
        // The checks run in a fixed order and the first matching reason is returned. Automatic
        // generation refuses every edit before ownership is even looked at.
        if (rules.Generates)
        {
            return $"barcodes are generated automatically ({rules.Describe}). " +
                   "Turn off \"Generate automatically\" in Barcode Generation Setting to change barcodes.";
        }

        // An item whose current barcode is in the register as issued to that same item cannot
        // change it. This holds even when the new barcode is free.
        if (!string.IsNullOrWhiteSpace(item.Barcode) &&
            register.TryGetValue(item.Barcode.Trim(), out var granted) &&
            granted.StockItemId == item.Id)
        {
            return $"'{item.Barcode}' was generated by the system for this item and is permanent.";
        }

        // The owner map also covers items hidden by query filters. A barcode held by any other
        // item of the company is refused, whether or not that item is shown.
        if (owners.TryGetValue(barcode, out var owner) && owner != item.Id)
        {
            return $"'{barcode}' is already used by another item.";
        }

        // A register entry with no StockItemId, meaning a returned code, passes this check. That
        // lets a returned barcode be taken by this item.
        if (register.TryGetValue(barcode, out var granted2) &&
            granted2.StockItemId is { } holder && holder != item.Id)
        {
            return $"'{barcode}' was generated by the system for another item.";
        }

        return null;
    }

    /// <summary>
    /// Works through each row's sections in order: name, identifiers, category, item group, unit,
    /// market fields, rates, MRP and reorder level, tax, opening stock, costing and active state.
    /// An item is counted once per row if any section changed it.
    /// </summary>
    private async Task ApplyStockItemsAsync(Guid companyId, List<Dictionary<string, string>> rows, ApplyMasterCorrectionsResultDto result, CancellationToken ct)
    {
        var existingItems = await _db.StockItems
            .Include(s => s.Unit)
            .Include(s => s.ItemGroup)
            .Include(s => s.StockCategory)
            .Where(s => s.CompanyId == companyId)
            .ToDictionaryAsync(s => s.Id, ct);

        // These lists are loaded once per call. Masters created for an earlier row go into the
        // name dictionaries below, so later rows reuse them instead of creating duplicates.
        var subgroups = await _db.StockItemGroups.Where(g => g.CompanyId == companyId).ToListAsync(ct);
        var categories = await _db.StockCategories.Where(c => c.CompanyId == companyId).ToListAsync(ct);
        var units = await _db.Units.Where(u => u.CompanyId == companyId).ToListAsync(ct);

        // Names and symbols are matched case-insensitively, so a cell written in a
        // different case still lands on the existing master.
        var subgroupByName = subgroups.ToDictionary(g => g.Name.Trim(), g => g, StringComparer.OrdinalIgnoreCase);
        // ToDictionary throws on duplicate keys. Two categories whose trimmed names differ only by
        // case would therefore fail the whole call, and the same holds for item groups and unit
        // symbols.
        var categoryByName = categories.ToDictionary(c => c.Name.Trim(), c => c, StringComparer.OrdinalIgnoreCase);
        var unitBySymbol = units.ToDictionary(u => u.Symbol.Trim(), u => u, StringComparer.OrdinalIgnoreCase);

        // The first row carrying an id wins, and later rows with the same id are ignored even if
        // their values differ. An id that matches no item is also recorded, because Add runs
        // before the lookup.
        var processedIds = new HashSet<Guid>();

        // Under automatic barcode rules a manual barcode edit is refused. The file still
        // carries the Barcode column - set automatically on every export - so the
        // round-trip is exactly where the user would otherwise slip one past.
        var barcodeRules = await Features.Inventory.Barcodes.BarcodeRules.ForCompanyAsync(_db, companyId, ct);
        // This map is built untracked from all the company's non-empty barcodes. TryAdd keeps the
        // first owner found for a duplicate code. Accepted edits update it below, so later rows in
        // the same file see earlier rows' barcode changes.
        var ownerByBarcode = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        foreach (var owner in await _db.StockItems.AsNoTracking().IgnoreQueryFilters()
                     .Where(s => s.CompanyId == companyId && s.Barcode != null && s.Barcode != "")
                     .Select(s => new { s.Id, s.Barcode })
                     .ToListAsync(ct))
        {
            ownerByBarcode.TryAdd(owner.Barcode!.Trim(), owner.Id);
        }

        // The issued-barcode register says which barcodes the system generated - a
        // returned one may move to another item, exactly as the form is allowed to.
        var issuedByCode = new Dictionary<string, IssuedBarcode>(StringComparer.OrdinalIgnoreCase);
        // Unlike the owner query, this query has no AsNoTracking call. The AssignTo call below
        // changes these loaded entries so they can be saved with the rest.
        foreach (var issued in await _db.IssuedBarcodes.Where(b => b.CompanyId == companyId).ToListAsync(ct))
        {
            issuedByCode.TryAdd(issued.Code.Trim(), issued);
        }

        foreach (var row in rows)
        {
            var id = ParseId(row);

            if (id != null && processedIds.Add(id.Value) && existingItems.TryGetValue(id.Value, out var item))
            {
                var changed = false;

                // Name change (Rename)
                var newName = GetVal(row, "Item Name", "Name", "Product Name");
                // The comparison ignores case, so changing only the case of a name is not applied.
                // For example, "bolt" stays "bolt" when the cell says "Bolt".
                if (!string.IsNullOrWhiteSpace(newName) && !string.Equals(item.Name, newName, StringComparison.OrdinalIgnoreCase))
                {
                    item.Rename(newName);
                    changed = true;
                }

                // Identifier changes (SKU / PartNumber mapping, Aliases, and Barcode)
                var partNo = GetVal(row, "Item Code / SKU", "Item Code", "SKU", "PartNumber");
                var aliases = GetVal(row, "Alias Name", "Aliases", "Alias");
                var barcode = GetVal(row, "Barcode");

                // Guard: a code that Excel turned into scientific notation is not the code.
                // Ignoring it means SetIdentifiers leaves the existing field intact.
                if (MasterImportCells.IsExcelScientific(partNo))
                {
                    partNo = string.Empty;
                }

                if (MasterImportCells.IsExcelScientific(barcode))
                {
                    barcode = string.Empty;
                }

                // Trimmed so it can be compared with the trimmed keys of the owner and register
                // maps.
                barcode = barcode.Trim();

                // With the cell blank or equal to the item's own barcode, all barcode
                // handling is skipped outright.
                if (barcode.Length > 0 &&
                    !string.Equals(barcode, item.Barcode?.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    // Only reached when the cell holds a barcode that differs, ignoring case, from
                    // the item's current one.
                    var refused = BarcodeChangeRefusal(barcodeRules, item, barcode, ownerByBarcode, issuedByCode);

                    if (refused != null)
                    {
                        // Say WHY it was skipped rather than logging a change that never
                        // happened.
                        result.Warnings.Add($"'{item.Name}': barcode not changed - {refused}");
                        // Clearing the cell stops the identifier step below from applying the
                        // refused barcode. Alias and part-number cells on the same row are still
                        // applied.
                        barcode = string.Empty;
                    }
                    else
                    {
                        // The item's old barcode is released and the new one claimed in the owner
                        // map. A later row asking for this code is then refused, while one asking
                        // for the released code can take it.
                        if (!string.IsNullOrWhiteSpace(item.Barcode))
                        {
                            ownerByBarcode.Remove(item.Barcode.Trim());
                        }

                        ownerByBarcode[barcode] = item.Id;

                        if (issuedByCode.TryGetValue(barcode, out var returned))
                        {
                            // A code found in the register is assigned to this item, so the
                            // register follows the move.
                            returned.AssignTo(item.Id);
                        }
                    }
                }

                // Aliases and part number are compared case-sensitively here. A blank cell keeps
                // the stored value when SetIdentifiers receives all three.
                if ((aliases.Length > 0 && aliases != item.Aliases) ||
                    (partNo.Length > 0 && partNo != item.PartNumber) ||
                    (barcode.Length > 0 && barcode != item.Barcode?.Trim()))
                {
                    item.SetIdentifiers(
                        !string.IsNullOrWhiteSpace(aliases) ? aliases : item.Aliases,
                        !string.IsNullOrWhiteSpace(partNo) ? partNo : item.PartNumber,
                        !string.IsNullOrWhiteSpace(barcode) ? barcode : item.Barcode);
                    changed = true;
                }

                // Standard Tally Category (e.g. Raw Material, Finished Goods)
                var catName = GetVal(row, "Product Category", "Category");
                if (!string.IsNullOrWhiteSpace(catName))
                {
                    // A change is needed when the name is not yet a category, or names one other
                    // than the item's current category. A name that already points at the current
                    // category does nothing.
                    if (!categoryByName.TryGetValue(catName, out var catMaster) || catMaster.Id != item.StockCategoryId)
                    {
                        if (!categoryByName.TryGetValue(catName, out var mappedCat))
                        {
                            // The new category is added to the context, registered under the cell
                            // text for later rows, and counted as an auto-created master.
                            mappedCat = new Domain.Entities.Inventory.StockCategory(companyId, catName);
                            _db.StockCategories.Add(mappedCat);
                            categoryByName[catName] = mappedCat;
                            result.MastersCreated++;
                        }
                        item.SetCategory(mappedCat.Id, catName);
                        changed = true;
                    }
                }

                // Item Group / Subcategory
                var subGroupName = GetVal(row, "Product Group", "Stock Group", "ItemGroup", "Subcategory");
                if (!string.IsNullOrWhiteSpace(subGroupName))
                {
                    // Same rule as the category step. A group name that is unknown, or that maps
                    // to another group, moves the item; an unknown name first creates the group
                    // and counts it.
                    if (!subgroupByName.TryGetValue(subGroupName, out var subMaster) || subMaster.Id != item.ItemGroupId)
                    {
                        if (!subgroupByName.TryGetValue(subGroupName, out var mappedSub))
                        {
                            mappedSub = new Domain.Entities.Inventory.StockItemGroup(companyId, subGroupName);
                            _db.StockItemGroups.Add(mappedSub);
                            subgroupByName[subGroupName] = mappedSub;
                            result.MastersCreated++;
                        }
                        item.SetItemGroup(mappedSub.Id);
                        changed = true;
                    }
                }

                // Unit / UOM
                var uomSym = GetVal(row, "UOM", "Unit", "Unit of Measure");
                if (!string.IsNullOrWhiteSpace(uomSym))
                {
                    // The unit is left alone if the item's current symbol equals the cell ignoring
                    // case, or if the cell's symbol maps to the item's unit id. For example, an
                    // item in "Nos" with the cell "nos" is unchanged.
                    var sameUnitSymbol = string.Equals(item.Unit?.Symbol?.Trim(), uomSym, StringComparison.OrdinalIgnoreCase);
                    var sameUnit = unitBySymbol.TryGetValue(uomSym, out var unitMaster) && unitMaster.Id == item.UnitId;

                    if (!sameUnitSymbol && !sameUnit)
                    {
                        // Changing the unit would re-value every movement already posted in the
                        // old unit, so once any voucher line uses this item the change is refused.
                        // IgnoreQueryFilters() makes sure no filtered-out voucher line is missed.
                        var usedInVouchers = await _db.VoucherItemLines.IgnoreQueryFilters()
                            .AnyAsync(l => l.StockItemId == item.Id, ct);

                        if (usedInVouchers)
                        {
                            // The refusal becomes a warning. Other sections of the same row still
                            // apply.
                            result.Warnings.Add($"'{item.Name}': unit not changed to {uomSym} - vouchers already use this item in its present unit.");
                        }
                        else
                        {
                            if (!unitBySymbol.TryGetValue(uomSym, out var mappedUnit))
                            {
                                // The cell text is passed both as the symbol and as the second
                                // name argument of the new unit.
                                mappedUnit = new Domain.Entities.Inventory.UnitOfMeasure(companyId, uomSym, uomSym);
                                _db.Units.Add(mappedUnit);
                                unitBySymbol[uomSym] = mappedUnit;
                                result.MastersCreated++;
                            }
                            item.ChangeUnit(mappedUnit.Id);
                            changed = true;
                        }
                    }
                }

                // Tally & Market Details
                var uanCode = GetVal(row, "UAN Code", "UanCode");
                var productType = GetVal(row, "Product Type", "ProductType");
                var material = GetVal(row, "Material");
                var leadTime = GetVal(row, "Lead Time", "LeadTime");
                var description = GetVal(row, "Description");

                var moq = ParseDecimal(GetVal(row, "MOQ", "Minimum Order Qty", "Moq"));
                var netWeight = ParseDecimal(GetVal(row, "Net Weight", "NetWeight"));
                var grossWeight = ParseDecimal(GetVal(row, "Gross Weight", "GrossWeight"));

                // These fields are not compared with the stored values. Any non-blank cell here,
                // or any readable number, calls SetMarketFields and marks the item changed. Blank
                // cells fall back to the stored values.
                if (!string.IsNullOrWhiteSpace(uanCode) || !string.IsNullOrWhiteSpace(productType) || !string.IsNullOrWhiteSpace(material) ||
                    !string.IsNullOrWhiteSpace(leadTime) || !string.IsNullOrWhiteSpace(description) ||
                    moq.HasValue || netWeight.HasValue || grossWeight.HasValue)
                {
                    item.SetMarketFields(
                        !string.IsNullOrWhiteSpace(uanCode) ? uanCode : item.UanCode,
                        !string.IsNullOrWhiteSpace(productType) ? productType : item.ProductType,
                        !string.IsNullOrWhiteSpace(catName) ? catName : item.Category,
                        item.StockCategoryId, // preserve relational linkage
                        moq ?? item.Moq,
                        !string.IsNullOrWhiteSpace(material) ? material : item.Material,
                        netWeight ?? item.NetWeight,
                        grossWeight ?? item.GrossWeight,
                        !string.IsNullOrWhiteSpace(leadTime) ? leadTime : item.LeadTime,
                        !string.IsNullOrWhiteSpace(description) ? description : item.Description);
                    changed = true;
                }

                // Sales and purchase rates are kept before tax; a tax-inclusive column is
                // brought back to the rate before tax using the row's GST rate.
                decimal? newGstRate = MasterImportCells.GstRate(
                    GetVal(row, "GST Rate %", "GstRatePercent", "GST %", "Tax Rate"), out _) ?? item.GstRatePercent;

                // RateBeforeTax gets the exclusive cell, the tax-inclusive cell, the chosen GST
                // rate, the stored rate and the stored GST rate. A null result leaves the rate
                // unchanged.
                var newSales = MasterImportCells.RateBeforeTax(ParseDecimal(
                    GetVal(row, "FOB Rate", "Sales Rate", "Rate", "SalesRate")),
                    ParseDecimal(GetVal(row, ValidateNewMastersCommandHandler.SalesInclKeys)),
                    newGstRate, item.SalesRate, item.GstRatePercent);

                var newPurchase = MasterImportCells.RateBeforeTax(ParseDecimal(
                    GetVal(row, "Purchase Rate", "PurchaseRate")),
                    ParseDecimal(GetVal(row, ValidateNewMastersCommandHandler.PurchaseInclKeys)),
                    newGstRate, item.PurchaseRate, item.GstRatePercent);

                // Each rate counts as a change only when the result is non-null and differs.
                // Either rate alone is enough, and the other keeps its stored value.
                if ((newSales != null && newSales != item.SalesRate) || (newPurchase != null && newPurchase != item.PurchaseRate))
                {
                    item.SetRates(
                        newSales ?? item.SalesRate,
                        newPurchase ?? item.PurchaseRate);
                    changed = true;
                }

                // MRP and reorder level
                decimal? newMrp = ParseDecimal(GetVal(row, "MRP", "Mrp", "Max Retail Price"));
                decimal? newReorder = ParseDecimal(GetVal(row, "Reorder Level", "ReorderLevel", "Re-order Level", "Minimum Stock"));
                // MRP is compared with GetValueOrDefault, so a missing stored MRP counts as 0. A
                // cell of "0" then means no change. A negative reorder cell is never stored; the
                // current level is passed instead.
                if ((newMrp != null && newMrp != item.Mrp.GetValueOrDefault()) || (newReorder != null && newReorder != item.ReorderLevel))
                {
                    item.SetRetailLimits(
                        newMrp ?? item.Mrp,
                        newReorder is >= 0 ? newReorder.Value : item.ReorderLevel);
                    changed = true;
                }

                // HSN / GST Tax Details. A cell written by the export's number coercion
                // arrives as grouped scientific notation, not as the code - it must not
                // overwrite the stored value.
                var newHsn = MasterImportCells.Hsn(GetVal(row, "HS Code", "HSN Code", "HsnCode"), out _);
                // The same GST cells as the rate step above. Here only a readable value that
                // differs from the stored rate counts as a change.
                var newGst = MasterImportCells.GstRate(
                    GetVal(row, "GST Rate %", "GstRatePercent", "GST %", "Tax Rate"), out _);
                if ((!string.IsNullOrWhiteSpace(newHsn) && newHsn != item.HsnCode) || (newGst != null && newGst != item.GstRatePercent))
                {
                    item.SetTaxDetails(
                        !string.IsNullOrWhiteSpace(newHsn) ? newHsn : item.HsnCode,
                        newGst ?? item.GstRatePercent);
                    changed = true;
                }

                // Opening Stock
                var openingQty = ParseDecimal(GetVal(row, "Opening Stock Qty", "OpeningStockQty"));
                var openingRate = ParseDecimal(GetVal(row, "Opening Stock Rate", "OpeningStockRate"));
                // The quantity is taken as given, negative values included. The opening rate is
                // ignored when negative. For example, a rate of "-1" with a quantity of 5 updates
                // only the quantity.
                if ((openingQty != null && openingQty != item.OpeningStockQty) ||
                    (openingRate != null && openingRate >= 0 && openingRate != item.OpeningStockRate))
                {
                    item.SetOpeningStock(openingQty ?? item.OpeningStockQty,
                        openingRate != null && openingRate >= 0 ? openingRate.Value : item.OpeningStockRate);
                    changed = true;
                }

                // Costing Method and Active state
                var costing = ValidateNewMastersCommandHandler.ParseCosting(GetVal(row, "Costing Method", "CostingMethod"));
                // Null means a blank or unrecognised costing cell, and the costing method is left
                // as is.
                if (costing != null && costing != item.CostingMethod)
                {
                    item.SetCostingMethod(costing);
                    changed = true;
                }
                var isActive = ValidateNewMastersCommandHandler.ParseYesNo(GetVal(row, "Active", "Is Active"));
                // A blank or unreadable Active cell leaves the state alone. Yes and No only act
                // when they differ from the current state.
                if (isActive != null && isActive.Value != item.IsActive)
                {
                    if (isActive.Value) item.Activate(); else item.Deactivate();
                    changed = true;
                }

                // An item is counted once however many sections changed it.
                if (changed)
                {
                    result.RecordsUpdated++;
                }
            }
        }
    }

    /// <summary>
    /// Loads the company's ledgers with their account groups and walks the rows like the stock item
    /// routine. Rows with no id, a repeated id or an unknown id are skipped.
    /// </summary>
    private async Task ApplyLedgersAsync(Guid companyId, List<Dictionary<string, string>> rows, ApplyMasterCorrectionsResultDto result, CancellationToken ct)
    {
        var existingLedgers = await _db.Ledgers
            .Include(l => l.AccountGroup)
            .Where(l => l.CompanyId == companyId)
            .ToDictionaryAsync(l => l.Id, ct);

        var groups = await _db.AccountGroups.Where(g => g.CompanyId == companyId).ToListAsync(ct);
        var groupByName = groups.ToDictionary(g => g.Name.Trim(), g => g, StringComparer.OrdinalIgnoreCase);

        // Look up Sundry Debtors or any fallback debtor group for auto-creating customer groups
        var debtorsRoot = groups.FirstOrDefault(g => g.Name.Equals("Sundry Debtors", StringComparison.OrdinalIgnoreCase)) ??
                          groups.FirstOrDefault(g => g.Nature == GroupNature.Assets);

        var processedIds = new HashSet<Guid>();

        foreach (var row in rows)
        {
            var id = ParseId(row);
            if (id != null && processedIds.Add(id.Value) && existingLedgers.TryGetValue(id.Value, out var ledger))
            {
                var changed = false;

                // Ledger name rename
                var newName = GetVal(row, "Company Name", "Customer Name", "Ledger Name", "Name", "Party Name");
                if (!string.IsNullOrWhiteSpace(newName) && !string.Equals(ledger.Name, newName, StringComparison.OrdinalIgnoreCase))
                {
                    ledger.Rename(newName);
                    changed = true;
                }

                // Group / Category Move
                var catName = GetVal(row, "Customer Group", "Account Group", "Group", "AccountGroupName");
                // Any non-blank group cell calls MoveToGroup and counts a change, even if the
                // ledger is already in that group.
                if (!string.IsNullOrWhiteSpace(catName))
                {
                    if (!groupByName.TryGetValue(catName, out var grpMaster))
                    {
                        // An unknown group name creates a group of Assets nature with a Debit
                        // balance under the parent found above. It is registered for later rows
                        // and counted.
                        grpMaster = new Domain.Entities.Accounting.AccountGroup(companyId, catName, GroupNature.Assets, BalanceType.Debit, debtorsRoot?.Id);
                        _db.AccountGroups.Add(grpMaster);
                        groupByName[catName] = grpMaster;
                        result.MastersCreated++;
                    }
                    ledger.MoveToGroup(grpMaster.Id);
                    changed = true;
                }

                // Contact Info & Tax Details
                var addr = GetVal(row, "Address");
                var state = GetVal(row, "State");
                var pin = GetVal(row, "PIN Code", "PinCode", "Zip", "Pincode");
                var gstin = GetVal(row, "GST Number", "GSTIN", "Gstin");
                var pan = GetVal(row, "PAN", "Pan");
                var email = GetVal(row, "Email Address", "Email");
                var phone = GetVal(row, "Phone Number", "Phone", "Mobile", "PhoneNumber");
                // These cells are not compared with the stored values; any filled one triggers the
                // update. The stored registration type is passed through here, and the row's own
                // type is handled after the opening balance.
                if (!string.IsNullOrWhiteSpace(addr) || !string.IsNullOrWhiteSpace(state) || !string.IsNullOrWhiteSpace(pin) ||
                    !string.IsNullOrWhiteSpace(gstin) || !string.IsNullOrWhiteSpace(pan) || !string.IsNullOrWhiteSpace(email) || !string.IsNullOrWhiteSpace(phone))
                {
                    ledger.SetPartyDetails(
                        !string.IsNullOrWhiteSpace(addr) ? addr : ledger.Address,
                        !string.IsNullOrWhiteSpace(state) ? state : ledger.State,
                        !string.IsNullOrWhiteSpace(pin) ? pin : ledger.PinCode,
                        !string.IsNullOrWhiteSpace(gstin) ? gstin : ledger.Gstin,
                        ledger.GstRegistrationType, // preserve registration type mapping
                        !string.IsNullOrWhiteSpace(pan) ? pan : ledger.Pan,
                        !string.IsNullOrWhiteSpace(email) ? email : ledger.Email,
                        !string.IsNullOrWhiteSpace(phone) ? phone : ledger.PhoneNumber);
                    changed = true;
                }

                // CRM Details & Subgroup
                var contactPerson = GetVal(row, "Contact Person Name", "Contact Person", "ContactPerson", "Contact");
                var country = GetVal(row, "Country / Region", "Country");
                var website = GetVal(row, "Company Website", "Website");
                var industry = GetVal(row, "Industry / Business Type", "Industry");
                var status = GetVal(row, "CRM Status", "Status", "CrmStatus");
                var subgroup = GetVal(row, "Customer Subgroup", "Subgroup", "CustomerSubgroup");
                var sales = GetVal(row, "Assigned Executive", "Sales Executive", "AssignedExecutive");
                if (!string.IsNullOrWhiteSpace(contactPerson) || !string.IsNullOrWhiteSpace(country) || !string.IsNullOrWhiteSpace(website) ||
                    !string.IsNullOrWhiteSpace(industry) || !string.IsNullOrWhiteSpace(status) || !string.IsNullOrWhiteSpace(subgroup) || !string.IsNullOrWhiteSpace(sales))
                {
                    // The final argument is always passed as null.
                    ledger.SetCrmAndMarketFields(
                        !string.IsNullOrWhiteSpace(contactPerson) ? contactPerson : ledger.ContactPerson,
                        !string.IsNullOrWhiteSpace(country) ? country : ledger.Country,
                        !string.IsNullOrWhiteSpace(website) ? website : ledger.Website,
                        !string.IsNullOrWhiteSpace(industry) ? industry : ledger.Industry,
                        !string.IsNullOrWhiteSpace(status) ? status : ledger.CrmStatus,
                        !string.IsNullOrWhiteSpace(subgroup) ? subgroup : ledger.CustomerSubgroup,
                        !string.IsNullOrWhiteSpace(sales) ? sales : ledger.AssignedExecutive,
                        null);
                    changed = true;
                }

                // Credit workflow & controls
                var creditLimit = ParseDecimal(GetVal(row, "Credit Limit", "CreditLimit"));
                // Only the credit limit changes. The other behaviour settings are read from the
                // ledger and passed back unchanged.
                if (creditLimit != null && ledger.CreditLimit != creditLimit)
                {
                    ledger.ConfigureBehaviour(
                        ledger.IsBillWiseTrackingEnabled,
                        ledger.IsCostCentresApplicable,
                        ledger.IsInterestApplicable,
                        creditLimit,
                        ledger.CreditPeriodDays);
                    changed = true;
                }

                // Tax & Fiscal Identity
                if (LedgerTaxFields.ApplyCorrection(ledger, row, true))
                {
                    changed = true;
                }

                // Opening Balance & Dr/Cr
                var openingBal = ParseDecimal(GetVal(row, "Opening Balance", "OpeningBalance"));
                var balType = ValidateNewMastersCommandHandler.ParseDrCr(GetVal(row, "Dr / Cr", "Opening Balance Type", "BalanceType"));
                // A non-negative balance is set with the row's Dr/Cr, or the stored type if that
                // cell is blank. For example, a cell of 1000 with no Dr/Cr keeps the stored type
                // and counts a change only if the amount differs.
                if (openingBal != null && openingBal.Value >= decimal.Zero)
                {
                    var bt = balType ?? ledger.OpeningBalanceType;
                    if (openingBal.Value != ledger.OpeningBalance || bt != ledger.OpeningBalanceType)
                    {
                        ledger.SetOpeningBalance(openingBal.Value, bt);
                        changed = true;
                    }
                }
                else if (balType != null && balType != ledger.OpeningBalanceType && ledger.OpeningBalance != decimal.Zero)
                {
                    ledger.SetOpeningBalance(ledger.OpeningBalance, balType.Value);
                    changed = true;
                }

                // GST Reg Type
                var gstReg = ValidateNewMastersCommandHandler.ParseRegistration(GetVal(row, "GST Registration Type", "Registration Type"));
                // Party details are re-applied from the ledger's current values, which already
                // include any contact cells applied above. Only the registration type differs.
                if (gstReg != null && gstReg != ledger.GstRegistrationType)
                {
                    ledger.SetPartyDetails(
                        ledger.Address, ledger.State, ledger.PinCode, ledger.Gstin,
                        gstReg, ledger.Pan, ledger.Email, ledger.PhoneNumber);
                    changed = true;
                }

                // The ledger is counted once, whichever steps changed it.
                if (changed)
                {
                    result.RecordsUpdated++;
                }
            }
        }
    }

    /// <summary>
    /// Renames a stock category and sets its code and product type. Each cell must be non-blank and
    /// differ ignoring case to apply. The category is counted once if any field changed.
    /// </summary>
    private async Task ApplyStockCategoriesAsync(Guid companyId, List<Dictionary<string, string>> rows, ApplyMasterCorrectionsResultDto result, CancellationToken ct)
    {
        var existingCats = await _db.StockCategories
            .Where(c => c.CompanyId == companyId)
            .ToDictionaryAsync(c => c.Id, ct);

        var processedIds = new HashSet<Guid>();
        foreach (var row in rows)
        {
            var id = ParseId(row);
            if (id != null && processedIds.Add(id.Value) && existingCats.TryGetValue(id.Value, out var cat))
            {
                var changed = false;
                var name = GetVal(row, "Category Name", "Name");
                if (!string.IsNullOrWhiteSpace(name) && !string.Equals(cat.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    cat.Rename(name);
                    changed = true;
                }
                var code = GetVal(row, "Code", "Category Code");
                if (!string.IsNullOrWhiteSpace(code) && !string.Equals(cat.Code, code, StringComparison.OrdinalIgnoreCase))
                {
                    cat.SetCode(code);
                    changed = true;
                }
                var productType = GetVal(row, "Product Type", "ProductType");
                if (!string.IsNullOrWhiteSpace(productType) && !string.Equals(cat.ProductType, productType, StringComparison.OrdinalIgnoreCase))
                {
                    cat.SetProductType(productType);
                    changed = true;
                }
                if (changed) result.RecordsUpdated++;
            }
        }
    }

    /// <summary>
    /// Only the name of a stock item group can change. The group is counted only when it is
    /// actually renamed, with a case-only difference not applied.
    /// </summary>
    private async Task ApplyStockItemGroupsAsync(Guid companyId, List<Dictionary<string, string>> rows, ApplyMasterCorrectionsResultDto result, CancellationToken ct)
    {
        var existingGroups = await _db.StockItemGroups
            .Where(g => g.CompanyId == companyId)
            .ToDictionaryAsync(g => g.Id, ct);

        var processedIds = new HashSet<Guid>();
        foreach (var row in rows)
        {
            var id = ParseId(row);
            if (id != null && processedIds.Add(id.Value) && existingGroups.TryGetValue(id.Value, out var grp))
            {
                var name = GetVal(row, "Group Name", "Name");
                if (!string.IsNullOrWhiteSpace(name) && !string.Equals(grp.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    grp.Rename(name);
                    result.RecordsUpdated++;
                }
            }
        }
    }

    /// <summary>
    /// Unlike the other routines, this one does not compare cells with stored values. Any non-blank
    /// symbol or name, or any readable decimal-places value, calls Rename and counts the unit. The
    /// cast truncates, so 2.7 becomes 2, and a value beyond the int range throws.
    /// </summary>
    private async Task ApplyUnitsAsync(Guid companyId, List<Dictionary<string, string>> rows, ApplyMasterCorrectionsResultDto result, CancellationToken ct)
    {
        var existingUnits = await _db.Units
            .Where(u => u.CompanyId == companyId)
            .ToDictionaryAsync(u => u.Id, ct);

        var processedIds = new HashSet<Guid>();
        foreach (var row in rows)
        {
            var id = ParseId(row);
            if (id != null && processedIds.Add(id.Value) && existingUnits.TryGetValue(id.Value, out var unit))
            {
                var symbol = GetVal(row, "Symbol", "UOM", "Unit");
                var name = GetVal(row, "Name", "Formal Name", "Description");
                var dp = ParseDecimal(GetVal(row, "Decimal Places", "DecimalPlaces"));
                if (!string.IsNullOrWhiteSpace(symbol) || !string.IsNullOrWhiteSpace(name) || dp != null)
                {
                    unit.Rename(
                        !string.IsNullOrWhiteSpace(symbol) ? symbol : unit.Symbol,
                        !string.IsNullOrWhiteSpace(name) ? name : unit.Name,
                        dp != null ? (int)dp.Value : unit.DecimalPlaces);
                    result.RecordsUpdated++;
                }
            }
        }
    }

    /// <summary>
    /// Only renames account groups. As with stock item groups, a group is counted only when its
    /// name changes by more than letter case.
    /// </summary>
    private async Task ApplyAccountGroupsAsync(Guid companyId, List<Dictionary<string, string>> rows, ApplyMasterCorrectionsResultDto result, CancellationToken ct)
    {
        var existingGroups = await _db.AccountGroups
            .Where(g => g.CompanyId == companyId)
            .ToDictionaryAsync(g => g.Id, ct);

        var processedIds = new HashSet<Guid>();
        foreach (var row in rows)
        {
            var id = ParseId(row);
            if (id != null && processedIds.Add(id.Value) && existingGroups.TryGetValue(id.Value, out var grp))
            {
                var name = GetVal(row, "Group Name", "Name");
                if (!string.IsNullOrWhiteSpace(name) && !string.Equals(grp.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    grp.Rename(name);
                    result.RecordsUpdated++;
                }
            }
        }
    }
}
