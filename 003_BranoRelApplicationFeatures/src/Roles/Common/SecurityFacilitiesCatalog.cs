/*
 * Holds the fixed catalog of securable facilities, each with an id, a display name, a category and
 * an optional parent id, and answers lookups against it. A case-insensitive dictionary is built
 * once from the list. Find and Exists read that dictionary, and GetHierarchy follows parent ids
 * through Find so that a rule set on a group entry can be matched for each of its members.
 */
using BranoRel.Application.Features.Roles.Security;

namespace BranoRel.Application.Features.Roles.Common;

public static class SecurityFacilitiesCatalog
{
    /// <summary>
    /// Category labels shared by the entries below as their third argument, so all facilities in
    /// one group carry the same string.
    /// </summary>
    public const string CategoryReports = "Reports";
    public const string CategoryAccountsMasters = "Accounts Masters";
    public const string CategoryInventoryMasters = "Inventory Masters";
    public const string CategoryVouchers = "Vouchers";
    public const string CategoryAdmin = "Administration";

    /// <summary>
    /// Each entry is (id, name, category, parent id). Group roots such as "Reports.All" have a null
    /// parent, and every child names one of these roots, so no parent chain here is deeper than
    /// two. The Admin entries have no parent and stand alone. Ids must be unique ignoring case,
    /// because building ById from this list would throw during type initialization on a duplicate.
    /// </summary>
    public static readonly IReadOnlyList<SecurityFacilityItem> All = new List<SecurityFacilityItem>
    {
        // Reports
        new("Reports.All", "All Reports", CategoryReports, null),
        new("Reports.BalanceSheet", "Balance Sheet", CategoryReports, "Reports.All"),
        new("Reports.ProfitAndLoss", "Profit & Loss A/c", CategoryReports, "Reports.All"),
        new("Reports.TrialBalance", "Trial Balance", CategoryReports, "Reports.All"),
        new("Reports.StockSummary", "Stock Summary", CategoryReports, "Reports.All"),
        new("Reports.StockCategorySummary", "Stock Category Summary", CategoryReports, "Reports.All"),
        new("Reports.DayBook", "Day Book", CategoryReports, "Reports.All"),
        new("Reports.CashBankBook", "Cash/Bank Book", CategoryReports, "Reports.All"),
        new("Reports.LedgerVouchers", "Ledger Vouchers / Statement", CategoryReports, "Reports.All"),
        new("Reports.GroupSummary", "Group Summary", CategoryReports, "Reports.All"),
        new("Reports.GroupVouchers", "Group Vouchers", CategoryReports, "Reports.All"),
        new("Reports.SalesRegister", "Sales Register", CategoryReports, "Reports.All"),
        new("Reports.PurchaseRegister", "Purchase Register", CategoryReports, "Reports.All"),
        new("Reports.JournalRegister", "Journal Register", CategoryReports, "Reports.All"),
        new("Reports.RatioAnalysis", "Ratio Analysis", CategoryReports, "Reports.All"),
        new("Reports.CashFlow", "Cash Flow", CategoryReports, "Reports.All"),
        new("Reports.FundsFlow", "Funds Flow", CategoryReports, "Reports.All"),
        new("Reports.GstReports", "GST Reports (GSTR-1, GSTR-3B)", CategoryReports, "Reports.All"),
        new("Reports.AuditTrail", "Audit Trail / Vouching Done", CategoryReports, "Reports.All"),

        // Masters
        new("Masters.Accounts", "All Accounts Masters", CategoryAccountsMasters, null),
        new("Masters.Ledgers", "Ledgers", CategoryAccountsMasters, "Masters.Accounts"),
        new("Masters.AccountGroups", "Account Groups", CategoryAccountsMasters, "Masters.Accounts"),
        new("Masters.CostCentres", "Cost Centres", CategoryAccountsMasters, "Masters.Accounts"),
        new("Masters.Inventory", "All Inventory Masters", CategoryInventoryMasters, null),
        new("Masters.StockItems", "Stock Items", CategoryInventoryMasters, "Masters.Inventory"),
        new("Masters.StockItemGroups", "Stock Item Groups", CategoryInventoryMasters, "Masters.Inventory"),
        new("Masters.Units", "Units of Measure", CategoryInventoryMasters, "Masters.Inventory"),
        new("Masters.BillOfMaterials", "Bill of Materials (BOM)", CategoryInventoryMasters, "Masters.Inventory"),
        new("Masters.PriceLists", "Price Lists", CategoryInventoryMasters, "Masters.Inventory"),

        new("Vouchers.All", "All Vouchers", CategoryVouchers, null),
        new("Vouchers.Sales", "Sales", CategoryVouchers, "Vouchers.All"),
        new("Vouchers.Purchase", "Purchase", CategoryVouchers, "Vouchers.All"),
        new("Vouchers.Payment", "Payment", CategoryVouchers, "Vouchers.All"),
        new("Vouchers.Receipt", "Receipt", CategoryVouchers, "Vouchers.All"),
        new("Vouchers.Contra", "Contra", CategoryVouchers, "Vouchers.All"),
        new("Vouchers.Journal", "Journal", CategoryVouchers, "Vouchers.All"),
        new("Vouchers.DebitNote", "Debit Note", CategoryVouchers, "Vouchers.All"),
        new("Vouchers.CreditNote", "Credit Note", CategoryVouchers, "Vouchers.All"),
        new("Vouchers.PhysicalStock", "Physical Stock", CategoryVouchers, "Vouchers.All"),
        new("Vouchers.StockJournal", "Stock Journal", CategoryVouchers, "Vouchers.All"),
        new("Vouchers.ManufacturingJournal", "Manufacturing Journal", CategoryVouchers, "Vouchers.All"),
        new("Vouchers.MaterialIn", "Material In", CategoryVouchers, "Vouchers.All"),
        new("Vouchers.MaterialOut", "Material Out", CategoryVouchers, "Vouchers.All"),
        new("Vouchers.ReversingJournal", "Reversing Journal", CategoryVouchers, "Vouchers.All"),
        new("Vouchers.Memorandum", "Memorandum", CategoryVouchers, "Vouchers.All"),
        new("Vouchers.PosInvoice", "POS Invoice", CategoryVouchers, "Vouchers.All"),
        new("Vouchers.SalesOrder", "Sales Order", CategoryVouchers, "Vouchers.All"),
        new("Vouchers.Quotation", "Quotation", CategoryVouchers, "Vouchers.All"),
        new("Vouchers.DeliveryNote", "Delivery Note", CategoryVouchers, "Vouchers.All"),
        new("Vouchers.PurchaseOrder", "Purchase Order", CategoryVouchers, "Vouchers.All"),
        new("Vouchers.ReceiptNote", "Receipt Note", CategoryVouchers, "Vouchers.All"),
        new("Vouchers.RejectionIn", "Rejection In", CategoryVouchers, "Vouchers.All"),
        new("Vouchers.RejectionOut", "Rejection Out", CategoryVouchers, "Vouchers.All"),
        new("Vouchers.JobWorkIn", "Job Work In", CategoryVouchers, "Vouchers.All"),
        new("Vouchers.JobWorkOut", "Job Work Out", CategoryVouchers, "Vouchers.All"),

        // Administration
        new("Admin.Company", "Company Masters", CategoryAdmin, null),
        new("Admin.Security", "User Management & Security Controls", CategoryAdmin, null),
        new("Admin.DataImport", "Data Import / Tally Sync", CategoryAdmin, null),
        new("Admin.BarcodePrinting", "Barcode Printing", CategoryAdmin, null),
        new("Admin.Settings", "System Settings & Printing Configuration", CategoryAdmin, null),
    };

    /// <summary>
    /// Static initializers run in textual order, so this must stay below All. If it moved above,
    /// All would still be null when ToDictionary runs. OrdinalIgnoreCase makes "vouchers.sales" and
    /// "Vouchers.Sales" resolve to the same entry.
    /// </summary>
    private static readonly Dictionary<string, SecurityFacilityItem> ById =
        All.ToDictionary(f => f.Id, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns null for an unknown id instead of throwing. A null id still throws, because the
    /// dictionary rejects null keys.
    /// </summary>
    public static SecurityFacilityItem? Find(string id) =>
        ById.GetValueOrDefault(id);

    /// <summary>
    /// Uses the same case-insensitive comparison as Find.
    /// </summary>
    public static bool Exists(string id) => ById.ContainsKey(id);

    /// <summary>The facility itself plus every ancestor up the parent chain.</summary>
    public static IEnumerable<string> GetHierarchy(string facilityId)
    {
        // The requested id is always yielded first, exactly as passed in, even when the catalog
        // does not contain it. An unknown id therefore yields only itself.
        yield return facilityId;
        // Looking up the requested id gives the starting point for climbing the parent chain.
        var current = Find(facilityId);
        // The walk stops at an entry with no parent or at an id Find cannot resolve. For example,
        // "Vouchers.Sales" yields "Vouchers.Sales" and then "Vouchers.All". It ends there because
        // "Vouchers.All" has a null parent.
        while (current?.ParentFacilityId is not null)
        {
            // Parent ids are yielded in the catalog's own casing, which can differ from the casing
            // the caller used for the first id.
            yield return current.ParentFacilityId;
            // Each step re-resolves the parent, so the chain continues only through ids that exist
            // in the catalog.
            current = Find(current.ParentFacilityId);
        }
    }
}
