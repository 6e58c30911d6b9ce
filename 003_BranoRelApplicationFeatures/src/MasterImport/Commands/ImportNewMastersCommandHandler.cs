/*
 * Turns the rows a user confirmed into new masters of one type for a company, after re-running the
 * shared validation to get a fresh verdict for each row. Handle first validates, then stops if
 * restores from the Recycle Bin are not confirmed, then hands the rows to one per-type import
 * method chosen by the master type. It then passes the rows marked for update to the corrections
 * handler, and saves with a single SaveChangesAsync at the end. The per-type methods only add or
 * revive tracked entities, so nothing reaches the database before that save. They share
 * per-request state on the handler: _create chooses the rows, while _revived and _barcodeNote feed
 * the final message.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.MasterImport.Dtos;
using BranoRel.Application.Features.Inventory.Barcodes;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BranoRel.Application.Features.MasterImport.Commands;

// Actually creates masters from the rows a user confirmed in the review step.
// It re-validates rather than trusting the earlier check, and skips anything that
// duplicates an existing name - nothing is overwritten silently.
public class ImportNewMastersCommandHandler : IRequestHandler<ImportNewMastersCommand, ImportNewMastersResultDto>
{
    private readonly IApplicationDbContext _db;
    // Rows that brought back a soft-deleted master; reported once at the end.
    private int _revived;
    /// <summary>
    /// One-based row numbers (list index i is row i + 1) that validation marked "Create". Handle
    /// fills this before any import method runs, and every import method skips rows that are not in
    /// it.
    /// </summary>
    private HashSet<int> _create = new();
    /// <summary>
    /// Text appended to the final message. Only the stock item import sets it, and only when at
    /// least one barcode was generated. It starts with a space so it can be concatenated directly.
    /// </summary>
    private string _barcodeNote = string.Empty;

    public ImportNewMastersCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<ImportNewMastersResultDto> Handle(ImportNewMastersCommand request, CancellationToken ct)
    {
        // A null master type becomes an empty string, so the comparisons below never run on null.
        // An unknown or empty type ends in the unsupported branch.
        var masterType = (request.MasterType ?? "").Trim();
        var result = new ImportNewMastersResultDto { Success = true };

        // Validation runs again against current data instead of relying on the review step's
        // result. Each returned row carries a Status, a one-based Row, a Name and Messages, and
        // everything below works from these.
        var check = await ValidateNewMastersCommandHandler.ValidateAsync(_db, request.CompanyId, masterType, request.Rows, ct, request.UpdateExisting);
        _create = check.Rows.Where(r => r.Status == "Create").Select(r => r.Row).ToHashSet();

        // Each Error row becomes one warning, for example "Row 4 (Widget): msg1 msg2". The name in
        // brackets is left out when the row has no name.
        foreach (var bad in check.Rows.Where(r => r.Status == "Error"))
            result.Warnings.Add($"Row {bad.Row}{(bad.Name.Length > 0 ? " (" + bad.Name + ")" : "")}: {string.Join(" ", bad.Messages)}");
        // Every status other than Create or Update counts as skipped, including Error. Rows that
        // an import method drops later, such as blank names or names that already exist, are not
        // added to this count.
        result.RecordsSkipped = check.Rows.Count(r => r.Status is not "Create" and not "Update");

        // Do nothing at all if a name collides with a Recycle Bin record, unless the
        // caller confirmed the restore - so nothing is created and then reversed.
        var inBin = check.RestoresFromRecycleBin;
        // The list may be null, which the pattern allows for. Returning here, before any import
        // method runs, means nothing has been added to the context. With 13 names the message
        // lists the first ten, then "and 3 more".
        if (inBin is { Count: > 0 } && !request.ConfirmRecycleBinRestore)
        {
            result.Success = false;
            result.Message = "Nothing was imported: these rows would bring back from the Recycle Bin "
                + string.Join(", ", inBin.Take(10)) + (inBin.Count > 10 ? $" and {inBin.Count - 10} more" : "")
                + ". They come back into lists and reports. Confirm to go ahead, or rename them in the sheet.";
            return result;
        }

        // Each branch accepts two spellings of the master type, compared without regard to case.
        // The import methods only track changes; the save comes later.
        if (masterType.Equals("StockItems", StringComparison.OrdinalIgnoreCase) ||
            masterType.Equals("Products", StringComparison.OrdinalIgnoreCase))
        {
            await ImportStockItemsAsync(request.CompanyId, request.Rows, result, ct);
        }
        else if (masterType.Equals("Ledgers", StringComparison.OrdinalIgnoreCase) ||
                 masterType.Equals("Customers", StringComparison.OrdinalIgnoreCase))
        {
            await ImportLedgersAsync(request.CompanyId, request.Rows, result, ct);
        }
        else if (masterType.Equals("StockCategories", StringComparison.OrdinalIgnoreCase) ||
                 masterType.Equals("Categories", StringComparison.OrdinalIgnoreCase))
        {
            await ImportStockCategoriesAsync(request.CompanyId, request.Rows, result, ct);
        }
        else if (masterType.Equals("StockItemGroups", StringComparison.OrdinalIgnoreCase) ||
                 masterType.Equals("ItemGroups", StringComparison.OrdinalIgnoreCase))
        {
            await ImportStockItemGroupsAsync(request.CompanyId, request.Rows, result, ct);
        }
        else if (masterType.Equals("Units", StringComparison.OrdinalIgnoreCase))
        {
            await ImportUnitsAsync(request.CompanyId, request.Rows, result, ct);
        }
        else if (masterType.Equals("AccountGroups", StringComparison.OrdinalIgnoreCase))
        {
            await ImportAccountGroupsAsync(request.CompanyId, request.Rows, result, ct);
        }
        else
        {
            // An unsupported type returns before any save, so the corrections step and the save
            // never run.
            result.Success = false;
            result.Message = $"Unsupported master type: '{masterType}'.";
            return result;
        }

        // Existing masters the user ticked to update.
        var toUpdate = check.Rows.Where(r => r.Status == "Update").Select(r => request.Rows[r.Row - 1]).ToList();
        // Each Update row is mapped back to its original sheet dictionary through Row - 1, and the
        // IDs are then filled in by matching on name.
        if (toUpdate.Count > 0)
        {
            // The corrections handler is given this same _db, so its changes are tracked in the
            // same context as the new masters.
            var applier = new ApplyMasterCorrectionsCommandHandler(_db);
            var masterIds = await MasterRowMatcher.FillIdsByNameAsync(_db, request.CompanyId, masterType, toUpdate, ct);
            var corrections = await applier.ApplyCoreAsync(request.CompanyId, masterType, masterIds, ct);
            result.RecordsUpdated = corrections.RecordsUpdated;
            result.Warnings.AddRange(corrections.Warnings);
        }

        // Save first. A row that survived validation can still be refused by the
        // database (a number outside SQL Server's decimal range, or another column that
        // cannot hold it). Explain that instead of a bare error, and report nothing as created.
        try
        {
            // This one call commits everything tracked above: new masters, revived bin records,
            // groups, categories and units created along the way, and barcode assignments. EF Core
            // wraps a SaveChanges in a transaction by default, so on a DbUpdateException none of
            // it is committed.
            await _db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException ex)
        {
            // The provider's own error text is usually in the inner exception. The outer message
            // is used when there is none.
            var inner = ex.InnerException?.Message ?? ex.Message;
            result.Success = false;
            // Counts and IDs are reset so the caller sees no records as created or updated when
            // none were saved. Warnings collected so far are kept.
            result.RecordsCreated = 0;
            result.RecordsUpdated = 0;
            result.StockItemIds.Clear();
            result.LedgerIds.Clear();
            result.Message = "Nothing was created: the database refused a row - "
                + MasterImportDbErrors.Explain(inner) + " Correct that value (Check shows the rows) and create again.";
            return result;
        }

        // For example, 5 created, UpdateExisting off, 2 skipped and 1 restored gives "Created 5
        // master(s). Skipped 2 (already existing, repeated or with a mistake). Brought back 1 from
        // the Recycle Bin." followed by any barcode note.
        result.Message = $"Created {result.RecordsCreated} master(s)."
            + (request.UpdateExisting ? $" Updated {result.RecordsUpdated} existing master(s)." : "")
            + (result.RecordsSkipped > 0 ? $" Skipped {result.RecordsSkipped} ({(request.UpdateExisting ? "" : "already existing, ")}repeated or with a mistake)." : "")
            + (_revived > 0 ? $" Brought back {_revived} from the Recycle Bin." : "")
            + _barcodeNote;
        return result;
    }

    /// <summary>
    /// Each key is one column heading that a sheet may use for the same field.
    /// </summary>
    private static string GetVal(Dictionary<string, string> row, params string[] keys)
        => MasterImportCells.Get(row, keys);

    // One record per name; the first one found wins. Names that differ only in case
    // are the same master to anyone reading the sheet.
    private static Dictionary<string, T> ByName<T>(IEnumerable<T> list, Func<T, string> name)
        => list.GroupBy(x => name(x).Trim(), StringComparer.OrdinalIgnoreCase)
               .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

    // A soft-deleted master that shares a name blocks a fresh insert even though no
    // list or report shows it. Pull it back into use rather than refusing the row.
    private bool Revive(Domain.Common.BaseAuditableEntity entity, string kind, string name,
        ImportNewMastersResultDto result)
    {
        // Returns true only when the entity really was in the bin. A second call on the same
        // entity finds IsDeleted false and returns false, so _revived counts each restored record
        // once. The callers that create categories, groups and units use the result to count a
        // restored record as created.
        if (!entity.IsDeleted) return false;
        _revived++;
        entity.IsDeleted = false;
        entity.DeletedAtUtc = null;
        entity.DeletedByUserId = null;
        result.Warnings.Add($"{kind} '{name}' was in the Recycle Bin and has been restored for these rows.");
        return true;
    }

    /// <summary>
    /// Null, rather than zero, when the cell is not a number, so each caller picks its own default
    /// with ??.
    /// </summary>
    private static decimal? ParseDecimal(string val)
        => MasterImportCells.TryNumber(val, out var d) ? d : null;

    /// <summary>
    /// Creates one stock item per Create row. It looks up or creates the item's category, group and
    /// units, reviving any that are in the bin, and assigns the sheet's barcode or a generated one.
    /// </summary>
    private async Task ImportStockItemsAsync(Guid companyId, List<Dictionary<string, string>> rows,
        ImportNewMastersResultDto result, CancellationToken ct)
    {
        // Names are loaded untracked and used only for the duplicate check. The set grows as items
        // are added, so a name that repeats in the sheet produces one item.
        var existingNames = await _db.StockItems.AsNoTracking().Where(s => s.CompanyId == companyId).Select(s => s.Name.Trim()).ToListAsync(ct);
        var existingNameSet = new HashSet<string>(existingNames, StringComparer.OrdinalIgnoreCase);

        // IgnoreQueryFilters brings in records the filters would hide, including soft-deleted
        // ones, so a bin record with a matching name is revived instead of being duplicated.
        var groups = await _db.StockItemGroups.IgnoreQueryFilters().Where(g => g.CompanyId == companyId).ToListAsync(ct);
        var categories = await _db.StockCategories.IgnoreQueryFilters().Where(c => c.CompanyId == companyId).ToListAsync(ct);
        var units = await _db.Units.IgnoreQueryFilters().Where(u => u.CompanyId == companyId).ToListAsync(ct);

        var groupMap = ByName(groups, g => g.Name);
        var categoryMap = ByName(categories, c => c.Name);
        // Units are keyed by Symbol, not by name, so a row's UOM cell is matched against symbols.
        var unitMap = ByName(units, u => u.Symbol);

        // How barcodes are to be assigned - read once, for every row at once.
        var barcodeRules = await BarcodeRules.ForCompanyAsync(_db, companyId, ct);
        // Barcodes the sheet names itself, so an automatic one can't claim the same
        // number. Limited to barcodes that are still free, so a stray barcode already
        // used elsewhere still imports (and simply records as a duplicate).
        var fileBarcodes = new List<string>();
        // Only the barcodes of rows that will actually be created are collected.
        for (var i = 0; i < rows.Count; i++)
        {
            if (!_create.Contains(i + 1)) continue;
            var given = GetVal(rows[i], "Barcode");
            if (!string.IsNullOrEmpty(given)) fileBarcodes.Add(given.Trim());
        }
        // When the sheet gives no barcodes, the query is skipped. Otherwise only issued barcodes
        // that match a sheet code and are not yet linked to an item are loaded, and the first of
        // any case-insensitive duplicates is kept.
        var reserved = fileBarcodes.Count == 0
            ? new Dictionary<string, IssuedBarcode>(StringComparer.OrdinalIgnoreCase)
            : (await _db.IssuedBarcodes
                    .Where(b => b.CompanyId == companyId && b.StockItemId == null && fileBarcodes.Contains(b.Code))
                    .ToListAsync(ct))
               .GroupBy(b => b.Code, StringComparer.OrdinalIgnoreCase)
               .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // The batch stays null until a row actually needs a generated barcode.
        BarcodeBatch? barcodes = null;
        int generated = 0, notGenerated = 0;

        // The default unit is "Nos", then "Pcs", then any unit that is not deleted. A unit in the
        // bin is never picked as the default.
        var defaultUnit = unitMap.TryGetValue("Nos", out var nos) && !nos.IsDeleted ? nos
            : unitMap.TryGetValue("Pcs", out var pcs) && !pcs.IsDeleted ? pcs
            : units.FirstOrDefault(u => !u.IsDeleted);
        // When the company has no usable unit, a "Nos" unit is added and put in the map, so a row
        // that names "Nos" reuses it instead of adding a second one.
        if (defaultUnit == null)
        {
            defaultUnit = new Domain.Entities.Inventory.UnitOfMeasure(companyId, "Nos", "Numbers");
            _db.Units.Add(defaultUnit);
            unitMap["Nos"] = defaultUnit;
        }

        for (int i = 0; i < rows.Count; i++)
        {
            if (!_create.Contains(i + 1)) continue;
            var row = rows[i];
            var name = GetVal(row, "Item Name", "Name", "Product Name");
            // Rows with a blank or already existing name are dropped silently, and RecordsSkipped
            // does not count them.
            if (string.IsNullOrWhiteSpace(name)) continue;
            if (existingNameSet.Contains(name)) continue;

            Guid? categoryId = null;
            var catName = GetVal(row, "Product Category", "Category");
            if (!string.IsNullOrWhiteSpace(catName))
            {
                // A missing category is created and stored in the map, so later rows that name it
                // share the same entity.
                if (!categoryMap.TryGetValue(catName, out var cat))
                {
                    cat = new Domain.Entities.Inventory.StockCategory(companyId, catName);
                    _db.StockCategories.Add(cat);
                    categoryMap[catName] = cat;
                }
                // Revive's result is ignored here: a category from the bin is restored and used. A
                // newly created one is not deleted, so nothing happens to it.
                Revive(cat, "Stock category", cat.Name, result);
                // The Id is read before anything is saved, so it is the one the entity already
                // carries in memory.
                categoryId = cat.Id;
            }

            Guid? groupId = null;
            var groupName = GetVal(row, "Product Group", "Stock Group", "ItemGroup", "Subcategory");
            if (!string.IsNullOrWhiteSpace(groupName))
            {
                if (!groupMap.TryGetValue(groupName, out var grp))
                {
                    grp = new Domain.Entities.Inventory.StockItemGroup(companyId, groupName);
                    _db.StockItemGroups.Add(grp);
                    groupMap[groupName] = grp;
                }
                Revive(grp, "Stock group", grp.Name, result);
                groupId = grp.Id;
            }

            // An empty UOM cell keeps the default unit. A unit named in the sheet is found by
            // symbol or created with that text as both symbol and name.
            var unitName = GetVal(row, "UOM", "Unit", "Unit of Measure");
            var itemUnit = defaultUnit;
            if (!string.IsNullOrWhiteSpace(unitName))
            {
                if (!unitMap.TryGetValue(unitName, out var u))
                {
                    u = new Domain.Entities.Inventory.UnitOfMeasure(companyId, unitName, unitName);
                    _db.Units.Add(u);
                    unitMap[unitName] = u;
                }
                Revive(u, "Unit", u.Symbol, result);
                itemUnit = u;
            }

            // A blank or non-numeric opening quantity or rate becomes 0.
            var qty = ParseDecimal(GetVal(row, "Opening Stock Qty", "OpeningStockQty")) ?? 0;
            var valRate = ParseDecimal(GetVal(row, "Opening Stock Rate", "OpeningStockRate")) ?? 0;
            // The out value from the HSN and GST parsers is discarded; only the parsed value is
            // used.
            var hsn = MasterImportCells.Hsn(GetVal(row, "HSN Code", "HS Code", "HsnCode"), out _);
            var gstRate = MasterImportCells.GstRate(GetVal(row, "GST Rate %", "GstRatePercent", "GST %", "Tax Rate"), out _);
            // Selling and buying prices are often given as a price including GST. Convert them
            // the same way the Stock Item screen does, so the stored price is the rate before
            // tax and an invoice computes one amount, not rate plus rate plus GST.
            var sellRate = MasterImportCells.RateBeforeTax(ParseDecimal(GetVal(row, "Sales Rate", "FOB Rate", "Rate", "SalesRate")),
                ParseDecimal(GetVal(row, ValidateNewMastersCommandHandler.SalesInclKeys)), gstRate) ?? 0;
            // A null result from the conversion, for example when neither price is given, is
            // stored as 0.
            var purchaseRate = MasterImportCells.RateBeforeTax(ParseDecimal(GetVal(row, "Purchase Rate", "PurchaseRate")),
                ParseDecimal(GetVal(row, ValidateNewMastersCommandHandler.PurchaseInclKeys)), gstRate) ?? 0;
            var aliases = GetVal(row, "Alias Name", "Aliases", "Alias");
            var partNumber = GetVal(row, "Item Code / SKU", "Item Code", "SKU", "PartNumber");
            var barcode = GetVal(row, "Barcode");

            // Blank turns empty or whitespace-only cells into null, so empty strings are not
            // stored for the optional text fields.
            var stockItem = new Domain.Entities.Inventory.StockItem(
                companyId,
                name,
                itemUnit.Id,
                sellRate,
                purchaseRate,
                qty,
                valRate,
                hsnCode: Blank(hsn),
                gstRatePercent: gstRate,
                aliases: Blank(aliases),
                partNumber: Blank(partNumber),
                barcode: Blank(barcode),
                itemGroupId: groupId
            );
            // A barcode given in the sheet is never replaced by a generated one. When it matches a
            // reserved, unlinked issued barcode, that record is linked to this item. Otherwise the
            // barcode is simply stored on the item.
            if (barcode.Length > 0)
            {
                // The sheet's own barcode - mark it issued once the row lands.
                if (reserved.TryGetValue(barcode.Trim(), out var own))
                    own.AssignTo(stockItem.Id);
            }
            else if (barcodeRules.Generates)
            {
                // On the first row that needs a generated barcode, the batch starts and reserves
                // every barcode from the sheet, so Next cannot hand out a number another row
                // already claims.
                if (barcodes == null)
                {
                    barcodes = await BarcodeBatch.StartAsync(_db, companyId, ct, barcodeRules.Setting);
                    foreach (var f in fileBarcodes) barcodes.Reserve(f);
                }
                try
                {
                    // Aliases and part number are passed back unchanged, so only the barcode
                    // changes. Next receives the group and category entities, found again from
                    // their Ids, along with the item's Id.
                    stockItem.SetIdentifiers(stockItem.Aliases, stockItem.PartNumber,
                        barcodes.Next(groupId.HasValue ? groupMap.Values.FirstOrDefault(g => g.Id == groupId) : null,
                                   categoryId.HasValue ? categoryMap.Values.FirstOrDefault(c => c.Id == categoryId) : null,
                                   stockItem.Id));
                    generated++;
                }
                catch (Shared.Exceptions.ConflictException ex)
                {
                    // A barcode that can't be generated leaves this row without one, never fails the import.
                    notGenerated++;
                    // i + 1 matches the row numbering that validation uses in its messages.
                    result.Warnings.Add($"Row {i + 1} ({name}): saved without a barcode - {ex.Message}");
                }
            }
            // Market attributes of the item.
            // GST rate itself is set above, from the sheet's GST Rate % cell.
            var uanCode = GetVal(row, "UAN Code", "UanCode");
            var productType = GetVal(row, "Product Type", "ProductType");
            var material = GetVal(row, "Material");
            var leadTime = GetVal(row, "Lead Time", "LeadTime");
            var description = GetVal(row, "Description");
            // When MOQ is blank or not a number it defaults to 1. The category text is passed as
            // given, even when empty.
            var moq = ParseDecimal(GetVal(row, "MOQ", "Minimum Order Qty", "Moq")) ?? 1;
            var netWeight = ParseDecimal(GetVal(row, "Net Weight", "NetWeight"));
            var grossWeight = ParseDecimal(GetVal(row, "Gross Weight", "GrossWeight"));
            stockItem.SetMarketFields(uanCode, productType, catName, categoryId, moq, material,
                netWeight, grossWeight, leadTime, description);

            // Retail-shop attributes, set only when the sheet gives one of them.
            var mrp = ParseDecimal(GetVal(row, "MRP", "Mrp", "Max Retail Price"));
            var reorder = ParseDecimal(GetVal(row, "Reorder Level", "ReorderLevel", "Re-order Level", "Minimum Stock"));
            // Retail limits are set only when MRP or reorder level is positive, and a negative
            // reorder level is raised to zero. For example, MRP 120 with reorder -5 calls
            // SetRetailLimits(120, 0).
            if ((mrp is > 0) || (reorder is > 0))
                stockItem.SetRetailLimits(mrp, Math.Max(0, reorder ?? 0));

            // Alternate UOM for the same item, e.g. Nos <-> Box with its conversion.
            var altUnitName = GetVal(row, "Alternative UOM", "Alternate Unit", "Alt UOM");
            var altFactor = ParseDecimal(GetVal(row, "Alt UOM Conversion", "Conversion"));
            // An alternate unit needs both a name and a positive conversion factor. An unknown one
            // is created like the main unit.
            if (!string.IsNullOrWhiteSpace(altUnitName) && altFactor is > 0)
            {
                if (!unitMap.TryGetValue(altUnitName, out var altUnit))
                {
                    altUnit = new Domain.Entities.Inventory.UnitOfMeasure(companyId, altUnitName, altUnitName);
                    _db.Units.Add(altUnit);
                    unitMap[altUnitName] = altUnit;
                }
                Revive(altUnit, "Unit", altUnit.Symbol, result);
                // An alternate unit that is the item's own unit is not set. It may still have been
                // created or revived above.
                if (altUnit.Id != itemUnit.Id)
                    stockItem.SetAlternateUnit(altUnit.Id, altFactor);
            }

            var costingMethod = GetVal(row, "Costing Method", "CostingMethod");
            // The costing method is set only when the cell is non-empty, so items with no value
            // keep the constructor's default.
            if (costingMethod.Length > 0)
                stockItem.SetCostingMethod(ValidateNewMastersCommandHandler.ParseCosting(costingMethod));

            var active = ValidateNewMastersCommandHandler.ParseYesNo(GetVal(row, "Active", "Is Active"));
            // Only an explicit no deactivates the item. A blank or unreadable cell leaves it
            // active.
            if (active == false) stockItem.Deactivate();

            _db.StockItems.Add(stockItem);
            // The name is added to the set so a later row in the same sheet with this name is
            // skipped.
            existingNameSet.Add(name);
            result.RecordsCreated++;
            result.StockItemIds.Add(stockItem.Id);
        }

        // The note goes into the success message. Rows that failed already carry their own
        // warnings, and this adds one summary line for them.
        if (generated > 0)
            _barcodeNote = $" {generated} item(s) were given a barcode automatically ({barcodeRules.Describe}).";
        if (notGenerated > 0)
            result.Warnings.Add($"{notGenerated} item(s) could not be given a barcode automatically - see the rows above.");
    }

    /// <summary>
    /// Creates one ledger per Create row, filling party, bank, CRM, credit and tax details from the
    /// row. When the row names no known account group, it places the ledger under a default group
    /// or a new one.
    /// </summary>
    private async Task ImportLedgersAsync(Guid companyId, List<Dictionary<string, string>> rows, ImportNewMastersResultDto result, CancellationToken ct)
    {
        var existingNames = await _db.Ledgers.AsNoTracking().Where(l => l.CompanyId == companyId).Select(l => l.Name.Trim()).ToListAsync(ct);
        var existingNameSet = new HashSet<string>(existingNames, StringComparer.OrdinalIgnoreCase);

        var groups = await _db.AccountGroups.Where(g => g.CompanyId == companyId).ToListAsync(ct);
        var groupMap = groups.ToDictionary(g => g.Name.Trim(), g => g, StringComparer.OrdinalIgnoreCase);
        // The default group is "Sundry Debtors", or else the first group of Assets nature. It can
        // be null when neither exists.
        var customersGroup = groups.FirstOrDefault(g => g.Name.Equals("Sundry Debtors", StringComparison.OrdinalIgnoreCase))
            ?? groups.FirstOrDefault(g => g.Nature == GroupNature.Assets);

        for (int i = 0; i < rows.Count; i++)
        {
            if (!_create.Contains(i + 1)) continue;
            var row = rows[i];
            var name = GetVal(row, "Ledger Name", "Company Name", "Customer Name", "Name", "Party Name");
            if (string.IsNullOrWhiteSpace(name)) continue;
            if (existingNameSet.Contains(name)) continue;

            var groupName = GetVal(row, "Account Group", "Customer Group", "Group", "AccountGroupName");
            var group = customersGroup;
            if (!string.IsNullOrWhiteSpace(groupName))
            {
                if (!groupMap.TryGetValue(groupName, out var g))
                {
                    // An unknown group is created as an Assets, Debit group under the default
                    // group, and stored in the map so later rows reuse it.
                    g = new Domain.Entities.Accounting.AccountGroup(companyId, groupName, GroupNature.Assets, Domain.Enums.BalanceType.Debit, customersGroup?.Id, false, false);
                    _db.AccountGroups.Add(g);
                    groupMap[groupName] = g;
                }
                group = g;
            }

            var openingBalance = ParseDecimal(GetVal(row, "Opening Balance", "OpeningBalance"));
            // An explicit Dr/Cr cell wins. Otherwise the sign decides: an opening balance of -2500
            // becomes Credit, and is stored as 2500 below.
            var drCr = ValidateNewMastersCommandHandler.ParseDrCr(GetVal(row, "Dr / Cr", "Opening Balance Type", "BalanceType"))
                ?? (openingBalance is < 0 ? Domain.Enums.BalanceType.Credit : Domain.Enums.BalanceType.Debit);
            var balance = Math.Abs(openingBalance ?? 0);

            var ledger = new Domain.Entities.Accounting.Ledger(companyId, name, group.Id, balance, drCr);

            var address = GetVal(row, "Address");
            var state = GetVal(row, "State");
            var pin = GetVal(row, "PIN Code", "PinCode", "Zip", "Pincode");
            var gstIn = GetVal(row, "GSTIN", "GST Number", "Gstin").ToUpperInvariant();
            var pan = GetVal(row, "PAN", "Pan").ToUpperInvariant();
            // When PAN is blank and the GSTIN has 15 characters, PAN is taken from the ten
            // characters after the two-digit state code.
            if (pan.Length == 0 && gstIn.Length == 15) pan = gstIn.Substring(2, 10);
            var registrationText = GetVal(row, "GST Registration Type", "Registration Type");
            // A registration type given in the sheet is parsed. Without one, a 15-character GSTIN
            // implies Regular, and otherwise the type stays null.
            GstRegistrationType? registrationType = registrationText.Length > 0
                ? ValidateNewMastersCommandHandler.ParseRegistration(registrationText)
                : gstIn.Length == 15 ? GstRegistrationType.Regular : null;
            var email = GetVal(row, "Email Address", "Email");
            var phone = GetVal(row, "Phone Number", "Phone", "Mobile", "PhoneNumber");
            ledger.SetPartyDetails(Blank(address), Blank(state), Blank(pin), Blank(gstIn), registrationType,
                Blank(pan), Blank(email), Blank(phone));

            var alias = GetVal(row, "Alias", "Alias Name");
            if (alias.Length > 0) ledger.SetAlias(alias);

            var bankName = GetVal(row, "Bank Name");
            var accountNumber = GetVal(row, "Bank Account Number", "Account Number");
            var ifsc = GetVal(row, "IFSC", "Bank IFSC").ToUpperInvariant();
            var branch = GetVal(row, "Bank Branch");
            // Bank details are set only when at least one of the four cells is non-empty.
            if (bankName.Length + accountNumber.Length + ifsc.Length + branch.Length > 0)
                ledger.SetBankDetails(Blank(bankName), Blank(accountNumber), Blank(ifsc), Blank(branch));

            var contactPerson = GetVal(row, "Contact Person Name", "Contact Person", "ContactPerson", "Contact");
            var country = GetVal(row, "Country / Region", "Country");
            var website = GetVal(row, "Company Website", "Website");
            var industry = GetVal(row, "Industry / Business Type", "Industry");
            var crmStatus = GetVal(row, "CRM Status", "Status", "CrmStatus");
            var subgroup = GetVal(row, "Customer Subgroup", "Subgroup", "CustomerSubgroup");
            var executive = GetVal(row, "Assigned Executive", "Sales Executive", "AssignedExecutive");
            // These CRM values are passed as read, without Blank, and no executive Id is linked.
            ledger.SetCrmAndMarketFields(contactPerson, country, website, industry, crmStatus,
                subgroup, executive, assignedExecutiveId: null);

            var creditLimit = ParseDecimal(GetVal(row, "Credit Limit", "CreditLimit"));
            // Casting to int truncates the credit period, so 30.7 days becomes 30.
            var creditPeriod = ParseDecimal(GetVal(row, "Credit Period Days", "CreditPeriodDays")) is { } period ? (int?)period : null;
            var billWise = ValidateNewMastersCommandHandler.ParseYesNo(GetVal(row, "Bill-wise Details", "Bill-wise", "Billwise"));
            var costCentres = ValidateNewMastersCommandHandler.ParseYesNo(GetVal(row, "Cost Centres Applicable", "Cost Centres"));
            var interest = ValidateNewMastersCommandHandler.ParseYesNo(GetVal(row, "Interest Applicable", "Interest"));
            // Behaviour is configured only when at least one of these cells has a value. Missing
            // flags then default to bill-wise on, cost centres off and interest off.
            if (creditLimit.HasValue || creditPeriod.HasValue || billWise.HasValue || costCentres.HasValue || interest.HasValue)
                ledger.ConfigureBehaviour(billWise ?? true, costCentres ?? false, interest ?? false, creditLimit, creditPeriod);

            LedgerTaxFields.Apply(ledger, row);

            var active = ValidateNewMastersCommandHandler.ParseYesNo(GetVal(row, "Active", "Is Active"));
            if (active == false) ledger.Deactivate();

            _db.Ledgers.Add(ledger);
            // The name joins the set so a repeat of it later in the sheet is skipped.
            existingNameSet.Add(name);
            result.RecordsCreated++;
            result.LedgerIds.Add(ledger.Id);
        }
    }

    /// <summary>
    /// Creates stock categories, or revives a category in the bin that has the same name, and links
    /// a parent by name.
    /// </summary>
    private async Task ImportStockCategoriesAsync(Guid companyId, List<Dictionary<string, string>> rows,
        ImportNewMastersResultDto result, CancellationToken ct)
    {
        var categories = await _db.StockCategories.IgnoreQueryFilters().Where(c => c.CompanyId == companyId).ToListAsync(ct);
        // Only live names block a row. A name found only in the bin goes down the revive path
        // below.
        var existingNameSet = new HashSet<string>(categories.Where(c => !c.IsDeleted).Select(c => c.Name.Trim()), StringComparer.OrdinalIgnoreCase);
        var categoryMap = ByName(categories, c => c.Name);

        for (int i = 0; i < rows.Count; i++)
        {
            if (!_create.Contains(i + 1)) continue;
            var row = rows[i];
            var name = GetVal(row, "Category Name", "Name");
            if (string.IsNullOrWhiteSpace(name)) continue;
            if (existingNameSet.Contains(name)) continue;

            // A revived category counts as created, and the row's code, type and parent are not
            // applied to it.
            if (categoryMap.TryGetValue(name, out var category) && Revive(category, "Stock category", category.Name, result))
            {
                existingNameSet.Add(name);
                result.RecordsCreated++;
                continue;
            }
            var code = GetVal(row, "Code", "Category Code");
            var productType = GetVal(row, "Product Type", "ProductType");
            var parentName = GetVal(row, "Parent Category", "Parent", "Under");
            Guid? parentId = null;
            if (parentName.Length > 0)
            {
                // The parent must already exist, in the bin or live, or appear earlier in the
                // sheet. An unknown parent leaves the category at the top level with no warning.
                var parent = categoryMap.TryGetValue(parentName, out var pc) ? pc : null;
                parentId = parent?.Id;
            }

            var newCategory = new Domain.Entities.Inventory.StockCategory(companyId, name,
                string.IsNullOrWhiteSpace(code) ? null : code, parentId, string.IsNullOrWhiteSpace(productType) ? null : productType);
            _db.StockCategories.Add(newCategory);
            // Adding the new category to the map lets later rows name it as their parent.
            categoryMap[name] = newCategory;
            existingNameSet.Add(name);
            result.RecordsCreated++;
        }
    }

    /// <summary>
    /// Creates stock item groups the same way as categories: a group in the bin with the same name
    /// is revived, and a parent is linked by name when it is known.
    /// </summary>
    private async Task ImportStockItemGroupsAsync(Guid companyId, List<Dictionary<string, string>> rows, ImportNewMastersResultDto result, CancellationToken ct)
    {
        var groups = await _db.StockItemGroups.IgnoreQueryFilters().Where(g => g.CompanyId == companyId).ToListAsync(ct);
        var existingNameSet = new HashSet<string>(groups.Where(g => !g.IsDeleted).Select(g => g.Name.Trim()), StringComparer.OrdinalIgnoreCase);
        var groupMap = ByName(groups, g => g.Name);

        for (int i = 0; i < rows.Count; i++)
        {
            if (!_create.Contains(i + 1)) continue;
            var row = rows[i];
            var name = GetVal(row, "Group Name", "Name");
            if (string.IsNullOrWhiteSpace(name)) continue;
            if (existingNameSet.Contains(name)) continue;

            if (groupMap.TryGetValue(name, out var deleted) && Revive(deleted, "Stock group", deleted.Name, result))
            {
                existingNameSet.Add(name);
                result.RecordsCreated++;
                continue;
            }

            var parentName = GetVal(row, "Parent Group", "Parent", "Under");
            // An unknown or blank parent leaves the group at the top level.
            Guid? parentId = parentName.Length > 0 && groupMap.TryGetValue(parentName, out var p) ? p.Id : null;
            var group = new Domain.Entities.Inventory.StockItemGroup(companyId, name, parentId);
            _db.StockItemGroups.Add(group);
            groupMap[name] = group;
            existingNameSet.Add(name);
            result.RecordsCreated++;
        }
    }

    /// <summary>
    /// Creates units keyed by symbol, reviving a unit in the bin that has the same symbol.
    /// </summary>
    private async Task ImportUnitsAsync(Guid companyId, List<Dictionary<string, string>> rows, ImportNewMastersResultDto result, CancellationToken ct)
    {
        var units = await _db.Units.IgnoreQueryFilters().Where(u => u.CompanyId == companyId).ToListAsync(ct);
        var existingSymbols = new HashSet<string>(units.Where(u => !u.IsDeleted).Select(u => u.Symbol.Trim()), StringComparer.OrdinalIgnoreCase);
        var unitMap = ByName(units, u => u.Symbol);

        for (int i = 0; i < rows.Count; i++)
        {
            if (!_create.Contains(i + 1)) continue;
            var row = rows[i];
            var symbol = GetVal(row, "Symbol", "Symbol / UOM", "UOM", "Unit");
            if (string.IsNullOrWhiteSpace(symbol)) continue;
            if (existingSymbols.Contains(symbol)) continue;

            if (unitMap.TryGetValue(symbol, out var deleted) && Revive(deleted, "Unit", deleted.Symbol, result))
            {
                existingSymbols.Add(symbol);
                result.RecordsCreated++;
                continue;
            }

            var formalName = GetVal(row, "Name", "Formal Name", "Description");
            // A blank decimal places value becomes 0, and a fractional one is truncated by the int
            // cast.
            var decimalPlaces = (int)(ParseDecimal(GetVal(row, "Decimal Places", "DecimalPlaces")) ?? 0);

            // When no formal name is given, the symbol is used as the name as well.
            var unit = new Domain.Entities.Inventory.UnitOfMeasure(
                companyId,
                symbol,
                !string.IsNullOrWhiteSpace(formalName) ? formalName : symbol,
                decimalPlaces
            );
            _db.Units.Add(unit);
            existingSymbols.Add(symbol);
            result.RecordsCreated++;
        }
    }

    /// <summary>
    /// Creates account groups under a live parent named in the row, or revives a group in the bin
    /// with that name.
    /// </summary>
    private async Task ImportAccountGroupsAsync(Guid companyId, List<Dictionary<string, string>> rows, ImportNewMastersResultDto result, CancellationToken ct)
    {
        var groups = await _db.AccountGroups.IgnoreQueryFilters().Where(g => g.CompanyId == companyId).ToListAsync(ct);
        // Deleted and live groups are kept in separate maps, so a live group always takes
        // precedence over a bin record with the same name.
        var deletedByName = ByName(groups.Where(g => g.IsDeleted), g => g.Name);
        var existingNames = ByName(groups.Where(g => !g.IsDeleted), g => g.Name);

        for (int i = 0; i < rows.Count; i++)
        {
            if (!_create.Contains(i + 1)) continue;
            var row = rows[i];
            var name = GetVal(row, "Group Name", "Name");
            // A group is revived only when no live group already uses the name. The revived group
            // then counts as created.
            if (name.Length > 0 && !existingNames.ContainsKey(name) &&
                deletedByName.TryGetValue(name, out var deleted) && Revive(deleted, "Account group", deleted.Name, result))
            {
                // Moving the revived group into the live map lets later rows use it as a parent
                // and stops a second row with the same name.
                existingNames[name] = deleted;
                result.RecordsCreated++;
                continue;
            }

            var parentName = GetVal(row, "Parent Group", "Under");
            if (name.Length == 0 || existingNames.ContainsKey(name)) continue;
            // A row whose parent is not a known live group is dropped silently. This includes a
            // blank parent, unless a group matches the empty name.
            if (!existingNames.TryGetValue(parentName, out var parent)) continue;

            // The new group takes its nature, normal balance and gross-profit flag from its
            // parent. For example, a child of an Assets, Debit parent is also Assets, Debit.
            var newGroup = new Domain.Entities.Accounting.AccountGroup(companyId, name, parent.Nature, parent.NormalBalance, parent.Id, false, parent.AffectsGrossProfit);
            _db.AccountGroups.Add(newGroup);
            existingNames[name] = newGroup;
            result.RecordsCreated++;
        }
    }

    /// <summary>
    /// Maps null, empty and whitespace-only cells to null, and leaves any other text unchanged.
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
