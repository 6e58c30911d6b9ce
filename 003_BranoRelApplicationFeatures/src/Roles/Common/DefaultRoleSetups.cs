using BranoRel.Domain.Entities.Identity;
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Roles.Common;

/// <summary>
/// The predefined roles that can be seeded into a company, each with its permission keys, voucher
/// security rules, report-key allow-list and security policies.
/// Permission keys are feature-based (<c>&lt;Area&gt;.&lt;Action&gt;</c>).
/// </summary>
public static class DefaultRoleSetups
{
    /// The voucher-register keys.
    private static readonly string[] Registers =
    [
        "sales-register", "pos-register", "purchase-register", "contra-register", "payment-register",
        "receipt-register", "journal-register", "debit-note-register", "credit-note-register"
    ];

    /// <summary>Every Financial and Statutory report in the catalog, plus a fixed set of stock,
    /// daybook, receivables and salesman collection reports — the Accountant seed.</summary>
    public static readonly string[] AccountantReports =
        ReportKeysCatalog.All
            .Where(r => r.Category is "Financial" or "Statutory")
            .Select(r => r.Key)
            .Concat(new[]
            {
                "stock-summary", "stock-group-summary", "stock-category-summary", "stock-ageing",
                "gross-profit-item-wise", "group-profitability", "negative-stock", "bad-debtor",
                "cash-daybook", "business-flash", "loan-details",
                "trading-pl", "gp-pl", "profit-fund-movement",
                "top-receivables-debtor-balances",
                "salesmen-receivable", "salesmen-overdue",
            })
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>Registers + ledger view + outstanding + stock query + cash daybook / flash — the
    /// Data Entry Operator seed.</summary>
    public static readonly string[] DataEntryOperatorReports =
        Registers.Concat(new[]
        {
            "ledger-cash-book", "outstanding-bills", "outstanding-receivables", "outstanding-payables",
            "stock-summary", "stock-query", "cash-daybook", "business-flash",
            "cancelled-vouchers", "post-dated-vouchers",
        }).ToArray();

    /// <summary>A counter / cashier desk's reports: the sales, POS, credit-note and receipt registers,
    /// the cash daybook, the business flash, stock query and reward points.</summary>
    public static readonly string[] BillingStaffReports =
    [
        "pos-register", "sales-register", "credit-note-register", "receipt-register",
        "cash-daybook", "business-flash", "stock-query", "reward-points",
    ];

    /// <summary>Reports withheld from the Store Manager; <see cref="StoreManagerReports"/> is every
    /// catalog key not in this set.</summary>
    private static readonly HashSet<string> OwnerOnlyReports = new(StringComparer.OrdinalIgnoreCase)
    {
        "trial-balance", "profit-and-loss", "balance-sheet", "ratio-analysis", "cash-flow",
        "funds-flow", "loan-details", "profit-fund-movement", "trading-pl", "gp-pl",
        "business-dashboard", "quick-highlights",
    };

    /// <summary>The Store Manager's report keys: everything in the catalog not in
    /// <see cref="OwnerOnlyReports"/>.</summary>
    public static readonly string[] StoreManagerReports = ReportKeysCatalog.All
        .Select(r => r.Key)
        .Where(k => !OwnerOnlyReports.Contains(k))
        .ToArray();

    /// <summary>The report-key seed for the Accountant and Data Entry Operator system roles.</summary>
    public static readonly IReadOnlyDictionary<string, string[]> SystemRoleReports =
        new Dictionary<string, string[]>
        {
            ["Accountant"] = AccountantReports,
            ["DataEntryOperator"] = DataEntryOperatorReports,
        };

    /// <summary>A named description of a seeded role: its permissions, voucher security rules,
    /// report keys, backdating limit and report-view / printing policies.</summary>
    public sealed record RoleSetup(
        string Name,
        string Description,
        string[] Permissions,
        (SecurityRuleType Type, SecurityAccessType Access, string Value)[] Rules,
        string[] Reports,
        int? MaxBackdatedDays,
        bool AllowSaveReportViews,
        bool AllowDeleteReportViews,
        bool SetPrintVoucherBeforeSaving);

    /// <summary>Materialises a <see cref="RoleSetup"/> as a non-system <see cref="ApplicationRole"/>.</summary>
    public static ApplicationRole Build(RoleSetup setup)
    {
        // Seeded roles are always non-system, so they can be edited or removed like any role a
        // company creates itself.
        var role = new ApplicationRole(setup.Name, setup.Description, isSystemDefined: false);
        // Permissions and report keys are granted one by one in array order; whether a duplicate
        // key is ignored is left to the role's own methods.
        foreach (var key in setup.Permissions) role.GrantPermission(key);
        foreach (var key in setup.Reports) role.AllowReportKey(key);
        // Rules get a 1-based order taken from their array position, so reordering the Rules array
        // changes each rule's order number. Example: the third tuple gets order 3.
        role.SetSecurityRules(setup.Rules.Select((r, i) => new RoleSecurityRule(role.Id, r.Type, r.Access, r.Value, i + 1)));
        // Null passes through unchanged; BillingStaff and Salesman pass 0 for today only,
        // StoreManager 7 and DispatchManager 3.
        role.SetBackdatedVoucherPolicy(setup.MaxBackdatedDays, null);
        role.SetSecurityPolicies(
            allowSaveReportViews: setup.AllowSaveReportViews,
            allowDeleteReportViews: setup.AllowDeleteReportViews,
            allowManageWhatsAppNumbers: role.AllowManageWhatsAppNumbers,
            setPrintVoucherBeforeSaving: setup.SetPrintVoucherBeforeSaving,
            allowOverrideTaxDetails: role.AllowOverrideTaxDetails,
            excludeOnAccountBillAllocations: role.ExcludeOnAccountBillAllocations,
            allowCompanyConnect: role.AllowCompanyConnect,
            useRemoteAuth: role.UseRemoteAuth);
        // The role is returned unsaved; persisting it is up to the caller.
        return role;
    }

    /// <summary>A counter biller — POS bills, sales bills, credit notes and receipts for today
    /// (MaxBackdatedDays=0).</summary>
    public static readonly RoleSetup BillingStaff = new(
        Name: "Billing Staff",
        Description: "Counter billing: POS / sales bills, sales returns and receipts for today. Changing a saved bill follows Settings › Sales Restrictions.",
        Permissions: [
            "Companies.View", "AccountGroups.View", "Ledgers.View",
            "Vouchers.View", "Vouchers.Create", "Vouchers.Alter",
            "Inventory.View", "CostCentres.View", "Contacts.View", "Contacts.Manage",
            "Salesmen.View", "Reports.View", "Loyalty.View", "BarcodePrinting.View",
        ],
        Rules: [
            (SecurityRuleType.VoucherSecurityLevel, SecurityAccessType.Read, "Vouchers.All"),
            (SecurityRuleType.VoucherTypeLevel, SecurityAccessType.Read, "Vouchers.Sales"),
            (SecurityRuleType.VoucherTypeLevel, SecurityAccessType.Read, "Vouchers.PosInvoice"),
            (SecurityRuleType.VoucherTypeLevel, SecurityAccessType.Read, "Vouchers.CreditNote"),
            (SecurityRuleType.VoucherTypeLevel, SecurityAccessType.Read, "Vouchers.Receipt"),
        ],
        Reports: BillingStaffReports,
        MaxBackdatedDays: 0,
        AllowSaveReportViews: false,
        AllowDeleteReportViews: false,
        SetPrintVoucherBeforeSaving: false);

    /// <summary>A supermarket Store Manager — billing, purchases, stock, items, customers and loyalty,
    /// with approval of changes to saved bills; journals and account groups are restricted by rules.</summary>
    public static readonly RoleSetup StoreManager = new(
        Name: "Store Manager",
        Description: "Runs the store: billing, purchases, stock, items and prices, customers and loyalty; approves changes to saved bills. No journals, users or settings.",
        Permissions: [
            "Companies.View", "AccountGroups.View", "Ledgers.View", "Ledgers.Manage",
            "Vouchers.View", "Vouchers.Create", "Vouchers.Alter", "Vouchers.Delete",
            "Vouchers.Approve", "Vouchers.EditSavedInvoices",
            "Inventory.View", "Inventory.Manage", "CostCentres.View",
            "Contacts.View", "Contacts.Manage",
            "Salesmen.View", "Salesmen.Manage", "Reports.View", "Loyalty.View", "Loyalty.Manage",
            "BarcodePrinting.View", "BarcodePrinting.Manage", "PaymentApprovals.View",
            "PaymentApprovals.Propose", "AuditLog.View", "RecycleBin.View", "RecycleBin.Restore",
        ],
        Rules: [
            (SecurityRuleType.VoucherSecurityLevel, SecurityAccessType.Read, "Vouchers.Journal"),
            (SecurityRuleType.VoucherSecurityLevel, SecurityAccessType.Read, "Vouchers.ReversingJournal"),
            (SecurityRuleType.VoucherSecurityLevel, SecurityAccessType.Hide, "Masters.AccountGroups"),
        ],
        Reports: StoreManagerReports,
        MaxBackdatedDays: 7,
        AllowSaveReportViews: true,
        AllowDeleteReportViews: true,
        SetPrintVoucherBeforeSaving: true);

    /// <summary>The supermarket set, Store Manager first then Billing Staff.</summary>
    public static readonly IReadOnlyList<RoleSetup> SupermarketRoles = [ StoreManager, BillingStaff ];

    /// <summary>A field salesman's reports: receivables and overdue balances, ledger view, salesman
    /// collections, the receipt register, stock query and the business flash.</summary>
    public static readonly string[] SalesmanReports =
    [
        "outstanding-receivables", "outstanding-bills", "overdue-receivables",
        "ledger-cash-book", "salesmen-receivable", "salesmen-overdue",
        "receipt-register", "stock-query", "business-flash",
    ];

    /// <summary>A dispatch / trip manager's reports: sales, receipt and credit-note registers,
    /// receivables, salesman collections and performance, stock, the cash daybook and the business flash.</summary>
    public static readonly string[] DispatchManagerReports =
    [
        "sales-register", "receipt-register", "credit-note-register",
        "outstanding-receivables", "outstanding-bills", "overdue-receivables",
        "salesmen-receivable", "salesmen-overdue", "salesmen-performance",
        "stock-summary", "stock-query", "cash-daybook", "business-flash",
    ];

    /// <summary>
    /// A field salesman: create-only on vouchers (no Alter or Delete), limited by type rules to
    /// sales orders, quotations and receipts, with no backdating.
    /// </summary>
    public static readonly RoleSetup Salesman = new(
        Name: "Salesman",
        Description: "Field salesman: sales orders, quotations and collections (Quick Receipt) for today; customers' balances. The cashier / accountant takes his cash in.",
        Permissions: [
            "Companies.View", "AccountGroups.View", "Ledgers.View",
            "Vouchers.View", "Vouchers.Create",
            "Inventory.View", "Contacts.View", "Salesmen.View", "Reports.View",
        ],
        Rules: [
            (SecurityRuleType.VoucherSecurityLevel, SecurityAccessType.Read, "Vouchers.All"),
            (SecurityRuleType.VoucherTypeLevel, SecurityAccessType.Read, "Vouchers.SalesOrder"),
            (SecurityRuleType.VoucherTypeLevel, SecurityAccessType.Read, "Vouchers.Quotation"),
            (SecurityRuleType.VoucherTypeLevel, SecurityAccessType.Read, "Vouchers.Receipt"),
        ],
        Reports: SalesmanReports,
        MaxBackdatedDays: 0,
        AllowSaveReportViews: false,
        AllowDeleteReportViews: false,
        SetPrintVoucherBeforeSaving: false);

    /// <summary>
    /// A dispatch / trip manager: create and alter but no delete, three days of backdating, and may
    /// save report views but not delete them.
    /// </summary>
    public static readonly RoleSetup DispatchManager = new(
        Name: "Dispatch Manager",
        Description: "Dispatch / trip manager: sales orders, delivery notes and trip bills, load sheets and routes, line receipts and route returns. The cashier takes the cash in.",
        Permissions: [
            "Companies.View", "AccountGroups.View", "Ledgers.View",
            "Vouchers.View", "Vouchers.Create", "Vouchers.Alter",
            "Inventory.View", "Contacts.View", "Salesmen.View", "Reports.View", "BarcodePrinting.View",
        ],
        Rules: [
            (SecurityRuleType.VoucherSecurityLevel, SecurityAccessType.Read, "Vouchers.All"),
            (SecurityRuleType.VoucherTypeLevel, SecurityAccessType.Read, "Vouchers.SalesOrder"),
            (SecurityRuleType.VoucherTypeLevel, SecurityAccessType.Read, "Vouchers.DeliveryNote"),
            (SecurityRuleType.VoucherTypeLevel, SecurityAccessType.Read, "Vouchers.Sales"),
            (SecurityRuleType.VoucherTypeLevel, SecurityAccessType.Read, "Vouchers.Receipt"),
            (SecurityRuleType.VoucherTypeLevel, SecurityAccessType.Read, "Vouchers.CreditNote"),
        ],
        Reports: DispatchManagerReports,
        MaxBackdatedDays: 3,
        AllowSaveReportViews: true,
        AllowDeleteReportViews: false,
        SetPrintVoucherBeforeSaving: false);

    /// <summary>The field / delivery staff set, Salesman first then Dispatch Manager.</summary>
    public static readonly IReadOnlyList<RoleSetup> FieldRoles = [ Salesman, DispatchManager ];
}
