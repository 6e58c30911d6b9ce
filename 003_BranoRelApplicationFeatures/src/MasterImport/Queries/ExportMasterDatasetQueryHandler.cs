/*
 * Answers an export request for one kind of master record with a list of column definitions and,
 * unless only a template is wanted, one row per record of the requesting company. Handle trims the
 * requested type, matches it ignoring case against one or two accepted names per kind, sets
 * FieldDefs for that kind, and then reads the matching table read-only, sorted by name or symbol.
 * Each row is a dictionary keyed by the column labels used in FieldDefs. Rows hold display text
 * such as Yes/No, Dr/Cr, unit symbols or parent names rather than foreign keys. Stock item and
 * ledger rows also carry an extra column naming key details that are blank or zero. The stock item
 * and ledger column lists come from two public static builders that other code can call without a
 * handler.
 */
using BranoRel.Application.Features.MasterImport.Dtos;
using BranoRel.Application.Features.MasterImport.Commands;
using MediatR;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.MasterImport.Queries;

/// <summary>
/// Builds the columns and the rows for exporting one master dataset.
/// <para>
/// The export is ONE COLUMN PER FIELD. Every field carries its own description, whether
/// it is required or numeric, and its allowed values where there is a fixed list.
/// </para>
/// </summary>
public class ExportMasterDatasetQueryHandler : IRequestHandler<ExportMasterDatasetQuery, MasterExportDatasetDto>
{
    /// <summary>
    /// Database context from the constructor; Handle only reads from it, and every query below
    /// filters on the request's CompanyId so one company never sees another's records.
    /// </summary>
    private readonly IApplicationDbContext _db;

    /// <summary>
    /// Stores the context and nothing else, so the handler keeps no state between requests beyond
    /// this reference.
    /// </summary>
    public ExportMasterDatasetQueryHandler(IApplicationDbContext db) { _db = db; }

    /// <summary>
    /// Only the first branch of the if/else chain whose type matches runs; a type that matches none
    /// skips them all and returns the DTO with only MasterType set here. With TemplateOnly true no
    /// query runs and nothing is added to Rows, giving a sheet that still has every column and
    /// description. The token goes to each ToListAsync, so a cancellation surfaces during the
    /// database read.
    /// </summary>
    public async Task<MasterExportDatasetDto> Handle(ExportMasterDatasetQuery request, CancellationToken ct)
    {
        // A null MasterType becomes an empty string so the comparisons never see null, and
        // trimming lets " Units " match Units. The trimmed text, not the raw input, is echoed back
        // in MasterType.
        var type = (request.MasterType ?? "").Trim();
        // The branches call Rows.Add on this object, so they rely on the DTO creating its Rows
        // collection itself.
        var result = new MasterExportDatasetDto { MasterType = type };

        // Both names select the same stock item export, compared ignoring case, so "products" and
        // "STOCKITEMS" give identical output.
        if (type.Equals("StockItems", StringComparison.OrdinalIgnoreCase)
            || type.Equals("Products", StringComparison.OrdinalIgnoreCase))
        {
            // FieldDefs is set before the TemplateOnly check, so a template download and a full
            // export carry exactly the same columns.
            result.FieldDefs = GetStockItemFieldDefs();

            if (!request.TemplateOnly)
            {
                // AsNoTracking reads without change tracking since nothing is saved. The four
                // Includes load unit, alternate unit, group and category in the same query so
                // their symbols and names can be printed; an item without one of them has a null
                // navigation, which the row turns into an empty cell. Sorting by Name keeps the
                // row order stable between exports.
                var list = await _db.StockItems.AsNoTracking()
                    .Where(s => s.CompanyId == request.CompanyId)
                    .Include(s => s.Unit)
                    .Include(s => s.AlternateUnit)
                    .Include(s => s.ItemGroup)
                    .Include(s => s.StockCategory)
                    .OrderBy(s => s.Name)
                    .ToListAsync(ct);

                // One row per item in name order, inactive items included; those are told apart
                // only by the Active column.
                foreach (var s in list)
                {
                    // Items without an HSN code, a unit or a sales rate are flagged in a
                    // reference-only column that is not read back on import.
                    var miss = new List<string>();
                    // A whitespace-only HSN code counts as missing, the same as null or empty.
                    if (string.IsNullOrWhiteSpace(s.HsnCode)) miss.Add("HSN Code");
                    // The check uses the loaded navigation, so an item whose Unit is null both
                    // gets an empty UOM cell and is flagged.
                    if (s.Unit == null) miss.Add("UOM");
                    // Zero and negative sales rates both count as missing. Example: an item with a
                    // unit but no HSN code and SalesRate 0 ends with miss holding HSN Code and
                    // Sales Rate, and its last cell reads "HSN Code, Sales Rate missing".
                    if (s.SalesRate <= 0) miss.Add("Sales Rate");

                    // Keys are the Labels from GetStockItemFieldDefs plus the reference-only
                    // column, so renaming a Label means renaming its key here too, or the cell no
                    // longer lines up with its heading. Null text becomes an empty string, while
                    // numeric values are put in as they are, not as text. Product Category prefers
                    // the item's own Category text and falls back to the linked category's name;
                    // MOQ shows 1 when unset. The two Incl. Tax cells come from the rate and
                    // GstRatePercent through MasterImportCells.InclusiveOf, so each price appears
                    // both before and with tax.
                    result.Rows.Add(new Dictionary<string, object?>
                    {
                        ["Record ID"] = s.Id.ToString(),
                        ["Item Code / SKU"] = s.PartNumber ?? "",
                        ["Barcode"] = s.Barcode ?? "",
                        ["Alias Name"] = s.Aliases ?? "",
                        ["UAN Code"] = s.UanCode ?? "",
                        ["Item Name"] = s.Name,
                        ["Product Type"] = s.ProductType ?? "",
                        ["Product Category"] = s.Category ?? s.StockCategory?.Name ?? "",
                        ["Product Group"] = s.ItemGroup?.Name ?? "",
                        ["UOM"] = s.Unit?.Symbol ?? "",
                        ["Alternative UOM"] = s.AlternateUnit?.Symbol ?? "",
                        ["Alt UOM Conversion"] = s.AlternateUnitConversionFactor,
                        ["Sales Rate"] = s.SalesRate,
                        ["Purchase Rate"] = s.PurchaseRate,
                        ["Sales Rate Incl. Tax"] = MasterImportCells.InclusiveOf(s.SalesRate, s.GstRatePercent),
                        ["Purchase Rate Incl. Tax"] = MasterImportCells.InclusiveOf(s.PurchaseRate, s.GstRatePercent),
                        ["MRP"] = s.Mrp,
                        ["Reorder Level"] = s.ReorderLevel,
                        ["MOQ"] = s.Moq ?? 1,
                        ["Material"] = s.Material ?? "",
                        ["HSN Code"] = s.HsnCode ?? "",
                        ["GST Rate %"] = s.GstRatePercent,
                        ["Net Weight"] = s.NetWeight,
                        ["Gross Weight"] = s.GrossWeight,
                        ["Lead Time"] = s.LeadTime ?? "",
                        ["Description"] = s.Description ?? "",
                        ["Opening Stock Qty"] = s.OpeningStockQty,
                        ["Opening Stock Rate"] = s.OpeningStockRate,
                        ["Costing Method"] = s.CostingMethod?.ToString() ?? "",
                        ["Active"] = s.IsActive ? "Yes" : "No",
                        ["Needs Correction? (reference only, not re-imported)"] =
                            miss.Count > 0 ? string.Join(", ", miss) + " missing" : ""
                    });
                }
            }
        }
        else if (type.Equals("Ledgers", StringComparison.OrdinalIgnoreCase)
                 || type.Equals("Customers", StringComparison.OrdinalIgnoreCase))
        {
            // Ledgers and Customers share this branch and the column list from GetLedgerFieldDefs;
            // no filter other than CompanyId is applied, so every ledger of the company is
            // exported, not only parties.
            result.FieldDefs = GetLedgerFieldDefs();

            if (!request.TemplateOnly)
            {
                // Only AccountGroup is included because it is the one related record whose name is
                // printed; ordering by Name keeps the sequence the same each time.
                var list = await _db.Ledgers.AsNoTracking()
                    .Where(l => l.CompanyId == request.CompanyId)
                    .Include(l => l.AccountGroup)
                    .OrderBy(l => l.Name)
                    .ToListAsync(ct);

                // Every ledger gets a row, inactive ones and non-party accounts included, so the
                // correction column can also flag, for example, a sales account with no phone or
                // address.
                foreach (var l in list)
                {
                    // "What's missing" spots the party that has no phone, no contact
                    // person, neither GSTIN nor PAN, or no address.
                    var miss = new List<string>();
                    if (string.IsNullOrWhiteSpace(l.PhoneNumber)) miss.Add("Phone");
                    if (string.IsNullOrWhiteSpace(l.ContactPerson)) miss.Add("Contact Person");
                    // GSTIN and PAN form one check that either value clears. Example: an empty
                    // GSTIN with a PAN filled adds nothing here; with both blank, GSTIN/PAN is
                    // added once.
                    if (string.IsNullOrWhiteSpace(l.Gstin) && string.IsNullOrWhiteSpace(l.Pan)) miss.Add("GSTIN/PAN");
                    if (string.IsNullOrWhiteSpace(l.Address)) miss.Add("Address");

                    // As with stock items, keys must match the Labels from GetLedgerFieldDefs plus
                    // the reference-only column. Missing text becomes empty, but Country falls
                    // back to India, as its field description gives for an empty cell, and CRM
                    // Status falls back to Active. Any balance type other than Credit prints as
                    // Dr, so the Dr / Cr cell is never empty. Boolean flags become Yes or No to
                    // fit their EnumValues lists.
                    result.Rows.Add(new Dictionary<string, object?>
                    {
                        ["Record ID"] = l.Id.ToString(),
                        ["Ledger Name"] = l.Name,
                        ["Alias"] = l.Alias ?? "",
                        ["Opening Balance"] = l.OpeningBalance,
                        ["Dr / Cr"] = l.OpeningBalanceType == BranoRel.Domain.Enums.BalanceType.Credit ? "Cr" : "Dr",
                        ["Contact Person Name"] = l.ContactPerson ?? "",
                        ["Phone Number"] = l.PhoneNumber ?? "",
                        ["Email Address"] = l.Email ?? "",
                        ["Country / Region"] = l.Country ?? "India",
                        ["Company Website"] = l.Website ?? "",
                        ["Industry / Business Type"] = l.Industry ?? "",
                        ["CRM Status"] = l.CrmStatus ?? "Active",
                        ["Account Group"] = l.AccountGroup?.Name ?? "",
                        ["Customer Subgroup"] = l.CustomerSubgroup ?? "",
                        ["Assigned Executive"] = l.AssignedExecutive ?? "",
                        ["State"] = l.State ?? "",
                        ["PIN Code"] = l.PinCode ?? "",
                        ["Address"] = l.Address ?? "",
                        ["GSTIN"] = l.Gstin ?? "",
                        ["GST Registration Type"] = l.GstRegistrationType?.ToString() ?? "",
                        ["PAN"] = l.Pan ?? "",
                        ["Credit Limit"] = l.CreditLimit,
                        ["Credit Period Days"] = l.CreditPeriodDays,
                        ["Bank Name"] = l.BankName ?? "",
                        ["Bank Account Number"] = l.BankAccountNumber ?? "",
                        ["IFSC"] = l.BankIfsc ?? "",
                        ["Bank Branch"] = l.BankBranch ?? "",
                        ["Bill-wise Details"] = l.IsBillWiseTrackingEnabled ? "Yes" : "No",
                        ["Cost Centres Applicable"] = l.IsCostCentresApplicable ? "Yes" : "No",
                        ["Interest Applicable"] = l.IsInterestApplicable ? "Yes" : "No",
                        ["Ledger GST Rate %"] = l.GstRatePercent,
                        ["TDS Applicable"] = l.IsTdsDeductable ? "Yes" : "No",
                        ["TDS Section"] = l.TdsSection ?? "",
                        ["TDS Rate %"] = l.TdsRatePercent,
                        ["TCS Applicable"] = l.IsTcsCollectable ? "Yes" : "No",
                        ["TCS Section"] = l.TcsSection ?? "",
                        ["TCS Rate %"] = l.TcsRatePercent,
                        ["Active"] = l.IsActive ? "Yes" : "No",
                        ["Needs Correction? (reference only, not re-imported)"] =
                            miss.Count > 0 ? string.Join(", ", miss) + " missing" : ""
                    });
                }
            }
        }
        else if (type.Equals("StockCategories", StringComparison.OrdinalIgnoreCase)
                 || type.Equals("Categories", StringComparison.OrdinalIgnoreCase))
        {
            // Categories have no shared builder, so their columns are listed inline and only
            // Category Name is required. By its description, Parent Category may name a category
            // higher in the same sheet, so parents must come before their children in an import
            // file.
            result.FieldDefs = new List<MasterExportFieldDefDto>
            {
                new() { Key = "id", Label = "Record ID",
                        Description = "Filled only in an export of existing records. Leave empty for new ones." },
                new() { Key = "name", Label = "Category Name", IsRequired = true,
                        Description = "Name of the category (unique)." },
                new() { Key = "code", Label = "Code", Description = "Short code." },
                new() { Key = "productType", Label = "Product Type", Description = "Broad type." },
                new() { Key = "parentCategory", Label = "Parent Category",
                        Description = "An existing category, or one higher in this list." }
            };

            if (!request.TemplateOnly)
            {
                // ParentCategory is included so the parent's name, not its id, goes into the
                // sheet; a top-level category exports an empty Parent Category cell.
                var list = await _db.StockCategories.AsNoTracking()
                    .Where(c => c.CompanyId == request.CompanyId)
                    .Include(c => c.ParentCategory)
                    .OrderBy(c => c.Name)
                    .ToListAsync(ct);

                // Code and Product Type become empty strings when null, while Category Name is
                // written as stored.
                foreach (var c in list)
                    result.Rows.Add(new Dictionary<string, object?>
                    {
                        ["Record ID"] = c.Id.ToString(),
                        ["Category Name"] = c.Name,
                        ["Code"] = c.Code ?? "",
                        ["Product Type"] = c.ProductType ?? "",
                        ["Parent Category"] = c.ParentCategory?.Name ?? ""
                    });
            }
        }
        else if (type.Equals("StockItemGroups", StringComparison.OrdinalIgnoreCase)
                 || type.Equals("ItemGroups", StringComparison.OrdinalIgnoreCase))
        {
            // Stock groups form a tree like categories: each row names its parent, and by the
            // description an empty parent means top level.
            result.FieldDefs = new List<MasterExportFieldDefDto>
            {
                new() { Key = "id", Label = "Record ID",
                        Description = "Filled only in an export of existing records. Leave empty for new ones." },
                new() { Key = "name", Label = "Group Name", IsRequired = true,
                        Description = "Name of the stock group (unique)." },
                new() { Key = "parentGroup", Label = "Parent Group",
                        Description = "An existing stock group, or one higher in this list. Empty = top level." }
            };

            if (!request.TemplateOnly)
            {
                // Including ParentGroup lets the row print the parent's name. Rows are sorted by
                // the group's own name, not by hierarchy, so in an exported sheet a child can
                // appear above its parent.
                var list = await _db.StockItemGroups.AsNoTracking()
                    .Where(g => g.CompanyId == request.CompanyId)
                    .Include(g => g.ParentGroup)
                    .OrderBy(g => g.Name)
                    .ToListAsync(ct);

                // Three cells per group, under the same three labels as the field list above.
                foreach (var g in list)
                    result.Rows.Add(new Dictionary<string, object?>
                    {
                        ["Record ID"] = g.Id.ToString(),
                        ["Group Name"] = g.Name,
                        ["Parent Group"] = g.ParentGroup?.Name ?? ""
                    });
            }
        }
        else if (type.Equals("Units", StringComparison.OrdinalIgnoreCase))
        {
            // Units have no related records to load; Symbol is the required column, and Decimal
            // Places is the only numeric one, described as ranging from 0 to 4.
            result.FieldDefs = new List<MasterExportFieldDefDto>
            {
                new() { Key = "id", Label = "Record ID",
                        Description = "Filled only in an export of existing records. Leave empty for new ones." },
                new() { Key = "symbol", Label = "Symbol", IsRequired = true,
                        Description = "Short unit symbol, e.g. Nos, Kg, Box." },
                new() { Key = "name", Label = "Formal Name", Description = "Full name, e.g. Numbers. Empty = the symbol." },
                new() { Key = "decimalPlaces", Label = "Decimal Places", IsNumeric = true,
                        Description = "0 for Nos; 2 or 3 for Kg / Ltr (0 to 4)." }
            };

            if (!request.TemplateOnly)
            {
                // Units are sorted by Symbol, the required column, rather than by Name like the
                // other masters.
                var list = await _db.Units.AsNoTracking()
                    .Where(u => u.CompanyId == request.CompanyId)
                    .OrderBy(u => u.Symbol)
                    .ToListAsync(ct);

                // Formal Name holds u.Name as stored, and Decimal Places keeps its numeric value.
                foreach (var u in list)
                    result.Rows.Add(new Dictionary<string, object?>
                    {
                        ["Record ID"] = u.Id.ToString(),
                        ["Symbol"] = u.Symbol,
                        ["Formal Name"] = u.Name,
                        ["Decimal Places"] = u.DecimalPlaces
                    });
            }
        }
        else if (type.Equals("AccountGroups", StringComparison.OrdinalIgnoreCase))
        {
            // Both Group Name and Parent Group are required here. By the descriptions the nature
            // comes from the parent, so Nature lists its four allowed values but is described as
            // shown in exports only.
            result.FieldDefs = new List<MasterExportFieldDefDto>
            {
                new() { Key = "id", Label = "Record ID",
                        Description = "Filled only in an export of existing records. Leave empty for new ones." },
                new() { Key = "name", Label = "Group Name", IsRequired = true,
                        Description = "Name of the account group (unique)." },
                new() { Key = "parentGroup", Label = "Parent Group", IsRequired = true,
                        Description = "An existing group it comes under, e.g. Sundry Debtors, Indirect Expenses. Its nature is taken from the parent." },
                new() { Key = "nature", Label = "Nature", EnumValues = new() { "Asset", "Liability", "Income", "Expense" },
                        Description = "Shown in exports only; taken from the parent group." }
            };

            if (!request.TemplateOnly)
            {
                // ParentGroup is loaded so its name can be printed; a group with no parent exports
                // an empty Parent Group cell.
                var list = await _db.AccountGroups.AsNoTracking()
                    .Where(g => g.CompanyId == request.CompanyId)
                    .Include(g => g.ParentGroup)
                    .OrderBy(g => g.Name)
                    .ToListAsync(ct);

                // Nature is written with the enum's ToString, so the cell holds the member's name.
                foreach (var g in list)
                    result.Rows.Add(new Dictionary<string, object?>
                    {
                        ["Record ID"] = g.Id.ToString(),
                        ["Group Name"] = g.Name,
                        ["Parent Group"] = g.ParentGroup?.Name ?? "",
                        ["Nature"] = g.Nature.ToString()
                    });
            }
        }

        // Every branch, and an unrecognised type, ends here; for an unrecognised type no FieldDefs
        // or rows are assigned in this method.
        return result;
    }

    /// <summary>
    /// Allowed GST rates, held as text, used as the EnumValues of the stock item GST Rate % column.
    /// Because the field is static, every call to GetStockItemFieldDefs attaches this same list
    /// object, so changing a returned EnumValues list would change it for every later export too.
    /// </summary>
    private static readonly List<string> GstRateValues = new() { "0", "0.25", "3", "5", "12", "18", "28", "40" };
    /// <summary>
    /// Costing method choices for the Costing Method column, shared in the same way as
    /// GstRateValues. The two builders below create a new list of new field defs on each call, but
    /// the inline Yes/No lists are new each time while these two are not. In each def, Key is a
    /// camelCase identifier and Label is the heading that Handle's row dictionaries use as their
    /// key, so the two must not be swapped.
    /// </summary>
    private static readonly List<string> CostingValues =
        new() { "Moving Average", "Avg Cost", "FIFO", "Last Purchase Cost", "Standard Cost" };

    /// <summary>
    /// Every field a Standard Item import can fill, in the order you will see them as
    /// columns: what it is, how it is measured, what it costs, and the tax.
    /// </summary>
    public static List<MasterExportFieldDefDto> GetStockItemFieldDefs() => new()
    {
        new() { Key = "id", Label = "Record ID",
                Description = "Filled only in an export of existing items, to correct them. Leave empty for new items." },
        new() { Key = "name", Label = "Item Name", IsRequired = true,
                Description = "Name of the item, unique in the company (up to 200 characters)." },
        new() { Key = "uom", Label = "UOM", IsRequired = true,
                Description = "Main unit, e.g. Nos, Pcs, Kg, Ltr, Box. Created if new." },

        new() { Key = "sku", Label = "Item Code / SKU",
                Description = "Your item code or SKU; must be unique." },
        new() { Key = "aliasName", Label = "Alias Name",
                Description = "Other names to find the item by (separate with ;)." },
        new() { Key = "barcode", Label = "Barcode",
                Description = "Barcode printed on the product (EAN / UPC / your own)." },
        new() { Key = "subcategory", Label = "Product Group",
                Description = "Stock group the item belongs to. Created if new." },
        new() { Key = "category", Label = "Product Category", Description = "Stock category. Created if new." },
        new() { Key = "productType", Label = "Product Type",
                Description = "Broad type, e.g. Kitchenware, Electricals." },

        new() { Key = "hsCode", Label = "HSN Code",
                Description = "HSN / SAC code for GST: 4, 6 or 8 digits." },
        new() { Key = "gstRatePercent", Label = "GST Rate %", IsNumeric = true, EnumValues = GstRateValues,
                Description = "GST rate: 0, 0.25, 3, 5, 12, 18, 28 or 40." },

        new() { Key = "rate", Label = "Sales Rate", IsNumeric = true, Description = "Default selling rate per main unit." },
        new() { Key = "purchaseRate", Label = "Purchase Rate", IsNumeric = true,
                Description = "Default purchase rate per main unit." },
        new() { Key = "salesRateInclTax", Label = "Sales Rate Incl. Tax", IsNumeric = true,
                Description = "Selling price with GST. Fill this instead of Sales Rate when your price includes tax - the rate before tax is worked out from GST Rate %." },
        new() { Key = "purchaseRateInclTax", Label = "Purchase Rate Incl. Tax", IsNumeric = true,
                Description = "Purchase price with GST. Fill this instead of Purchase Rate when the price includes tax - the rate before tax is worked out from GST Rate %." },
        new() { Key = "mrp", Label = "MRP", IsNumeric = true, Description = "Maximum retail price (blank = none); a sale above it is warned." },
        new() { Key = "reorderLevel", Label = "Reorder Level", IsNumeric = true,
                Description = "Stock at or below this shows on the Low Stock report." },

        new() { Key = "openingQty", Label = "Opening Stock Qty", IsNumeric = true,
                Description = "Quantity in hand at the start of the books (main unit)." },
        new() { Key = "openingRate", Label = "Opening Stock Rate", IsNumeric = true,
                Description = "Cost per unit of the opening stock." },

        new() { Key = "altUom", Label = "Alternative UOM",
                Description = "Second unit, e.g. Box for an item kept in Nos. Created if new." },
        new() { Key = "altUomConversion", Label = "Alt UOM Conversion", IsNumeric = true,
                Description = "How many main units in 1 alternative unit (e.g. 12)." },

        new() { Key = "costingMethod", Label = "Costing Method", EnumValues = CostingValues,
                Description = "How stock is valued. Empty = company default." },
        new() { Key = "moq", Label = "MOQ", IsNumeric = true, Description = "Minimum order quantity." },
        new() { Key = "uanCode", Label = "UAN Code", Description = "Unique article number, if you use one." },
        new() { Key = "material", Label = "Material", Description = "Material / specification." },
        new() { Key = "netWeight", Label = "Net Weight", IsNumeric = true, Description = "Weight per unit in kg." },
        new() { Key = "grossWeight", Label = "Gross Weight", IsNumeric = true, Description = "Packed weight per unit in kg." },
        new() { Key = "leadTime", Label = "Lead Time", Description = "Supply / production lead time, e.g. 7 days." },
        new() { Key = "description", Label = "Description", Description = "Longer description of the item." },
        new() { Key = "active", Label = "Active", EnumValues = new() { "Yes", "No" },
                Description = "No = created but hidden from billing. Empty = Yes." }
    };

    /// <summary>The fields a Ledger import can fill - same principle: one per cell.</summary>
    public static List<MasterExportFieldDefDto> GetLedgerFieldDefs() => new()
    {
        new() { Key = "id", Label = "Record ID",
                Description = "Filled only in an export of existing ledgers, to correct them. Leave empty for new ledgers." },
        new() { Key = "company", Label = "Ledger Name", IsRequired = true,
                Description = "Name of the customer, supplier or account (unique)." },
        new() { Key = "customerGroup", Label = "Account Group", IsRequired = true,
                Description = "An existing group: Sundry Debtors, Sundry Creditors, Sales Accounts, Bank Accounts ..." },
        new() { Key = "alias", Label = "Alias", Description = "Short name to find the ledger by." },

        new() { Key = "openingBalance", Label = "Opening Balance", IsNumeric = true,
                Description = "Balance at the start of the books." },
        new() { Key = "drCr", Label = "Dr / Cr", EnumValues = new() { "Dr", "Cr" },
                Description = "Dr = they owe you / asset; Cr = you owe them / liability." },

        new() { Key = "gstin", Label = "GSTIN", Description = "15-character GSTIN of the party." },
        new() { Key = "registration", Label = "GST Registration Type",
                EnumValues = new() { "Regular", "Composition", "Unregistered", "Consumer", "SEZ", "Overseas", "Deemed Export" },
                Description = "Empty = Regular when a GSTIN is given." },
        new() { Key = "pan", Label = "PAN", Description = "10-character PAN. Taken from the GSTIN if empty." },
        new() { Key = "address", Label = "Address", Description = "Billing address." },
        new() { Key = "state", Label = "State", Description = "State - decides CGST+SGST or IGST." },
        new() { Key = "pinCode", Label = "PIN Code", Description = "6-digit PIN code." },
        new() { Key = "country", Label = "Country / Region", Description = "Empty = India." },

        new() { Key = "contactName", Label = "Contact Person Name", Description = "Person to contact." },
        new() { Key = "phone", Label = "Phone Number", Description = "Mobile or phone." },
        new() { Key = "email", Label = "Email Address", Description = "E-mail for invoices and statements." },

        new() { Key = "creditLimit", Label = "Credit Limit", IsNumeric = true,
                Description = "Maximum amount the party may owe." },
        new() { Key = "creditPeriodDays", Label = "Credit Period Days", IsNumeric = true,
                Description = "Days allowed for payment." },

        new() { Key = "billWise", Label = "Bill-wise Details", EnumValues = new() { "Yes", "No" },
                Description = "Track each bill separately (usual for parties)." },
        new() { Key = "costCentres", Label = "Cost Centres Applicable", EnumValues = new() { "Yes", "No" },
                Description = "Yes = entries to this ledger are split by cost centre." },
        new() { Key = "interest", Label = "Interest Applicable", EnumValues = new() { "Yes", "No" },
                Description = "Yes = interest is worked out on this ledger's overdue bills." },
        new() { Key = "ledgerGstRate", Label = "Ledger GST Rate %", IsNumeric = true,
                Description = "GST rate of an expense / income / sales ledger (blank = none)." },
        new() { Key = "tds", Label = "TDS Applicable", EnumValues = new() { "Yes", "No" },
                Description = "Yes = TDS is deducted on payments to this party." },
        new() { Key = "tdsSection", Label = "TDS Section", Description = "e.g. 194C, 194J (when TDS Applicable is Yes)." },
        new() { Key = "tdsRate", Label = "TDS Rate %", IsNumeric = true, Description = "TDS rate (when TDS Applicable is Yes)." },
        new() { Key = "tcs", Label = "TCS Applicable", EnumValues = new() { "Yes", "No" },
                Description = "Yes = TCS is collected on sales to this party." },
        new() { Key = "tcsSection", Label = "TCS Section", Description = "e.g. 206C(1H) (when TCS Applicable is Yes)." },
        new() { Key = "tcsRate", Label = "TCS Rate %", IsNumeric = true, Description = "TCS rate (when TCS Applicable is Yes)." },
        new() { Key = "active", Label = "Active", EnumValues = new() { "Yes", "No" },
                Description = "No = kept but hidden from entry. Empty = Yes." },

        new() { Key = "bankName", Label = "Bank Name", Description = "For bank ledgers or party bank details." },
        new() { Key = "bankAccount", Label = "Bank Account Number", Description = "Account number." },
        new() { Key = "ifsc", Label = "IFSC", Description = "11-character IFSC." },
        new() { Key = "bankBranch", Label = "Bank Branch", Description = "Branch of the bank." },
        new() { Key = "website", Label = "Company Website", Description = "Website." },
        new() { Key = "industry", Label = "Industry / Business Type", Description = "Business type." },
        new() { Key = "status", Label = "CRM Status", EnumValues = new() { "Active", "Lead", "Negotiating", "Inactive" },
                Description = "Customer relationship status." },
        new() { Key = "customerSubgroup", Label = "Customer Subgroup", Description = "Your own segment / region." },
        new() { Key = "assignedExecutive", Label = "Assigned Executive", Description = "Sales executive in charge." }
    };
}
