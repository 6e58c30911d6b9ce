/*
 * Holds a fixed catalog of report entries and answers lookups against it. Each entry has a
 * kebab-case key, a display title, one of four category labels and a boolean flag. The list is
 * built once, when the class is first touched. A hash set and a dictionary are then built from it,
 * and both match keys case-insensitively. Exists and Find read only those two derived structures,
 * so an edit to the list reaches both without further changes.
 */
namespace BranoRel.Application.Features.Roles.Common;

public static class ReportKeysCatalog
{
    /// <summary>
    /// Every entry in All takes its category from one of these four constants rather than from a
    /// literal. Changing a label here therefore relabels every entry in that category. The Business
    /// Monitor label contains a space, unlike the other three.
    /// </summary>
    public const string CategoryFinancial = "Financial";
    public const string CategoryInventory = "Inventory";
    public const string CategoryStatutory = "Statutory";
    public const string CategoryBusinessMonitor = "Business Monitor";

    /// <summary>
    /// Entries are grouped by category, and All enumerates them in this order. Keys must stay
    /// unique ignoring case. ByKey is built with ToDictionary, which throws on a duplicate, and
    /// because that runs in the static initializer the failure surfaces as a
    /// TypeInitializationException on the first use of the class. For example, adding
    /// "Trial-Balance" next to "trial-balance" would break every lookup.
    /// </summary>
    public static readonly IReadOnlyList<ReportKeyItem> All = new List<ReportKeyItem>
    {
        new("trial-balance", "Trial Balance", CategoryFinancial, true),
        new("profit-and-loss", "Profit & Loss", CategoryFinancial, true),
        new("balance-sheet", "Balance Sheet", CategoryFinancial, true),
        new("outstanding-bills", "Outstanding Bills", CategoryFinancial, true),
        new("outstanding-receivables", "Outstandings — Receivables", CategoryFinancial, true),
        new("outstanding-payables", "Outstandings — Payables", CategoryFinancial, true),
        new("outstanding-by-ledger", "Outstandings — By Ledger", CategoryFinancial, true),
        new("outstanding-by-group", "Outstandings — By Group", CategoryFinancial, true),
        new("receivables-ledger-balances", "Receivables — Ledger Balances", CategoryFinancial, true),
        new("payables-ledger-balances", "Payables — Ledger Balances", CategoryFinancial, true),
        new("account-group-ageing", "Ageing Analysis — Account Groups", CategoryFinancial, true),
        new("sales-register", "Sales Register", CategoryFinancial, true),
        new("pos-register", "POS Register", CategoryFinancial, true),
        new("purchase-register", "Purchase Register", CategoryFinancial, true),
        new("contra-register", "Contra Register", CategoryFinancial, true),
        new("payment-register", "Payment Register", CategoryFinancial, true),
        new("receipt-register", "Receipt Register", CategoryFinancial, true),
        new("journal-register", "Journal Register", CategoryFinancial, true),
        new("debit-note-register", "Debit Note Register", CategoryFinancial, true),
        new("credit-note-register", "Credit Note Register", CategoryFinancial, true),
        new("ledger-cash-book", "Ledger / Cash Book", CategoryFinancial, false),
        new("ledger-movement", "Ledger Movement Analysis", CategoryFinancial, true),
        new("group-movement", "Account Group Movement Analysis", CategoryFinancial, true),
        new("sales-study-ledgerwise", "Sales Study — Ledgerwise", CategoryFinancial, true),
        new("sales-study-groupwise", "Sales Study — Group Wise", CategoryFinancial, true),
        new("statistics", "Statistics (Voucher & Master Counts)", CategoryFinancial, true),
        new("ratio-analysis", "Ratio Analysis", CategoryFinancial, true),
        new("cash-flow", "Cash Flow", CategoryFinancial, true),
        new("funds-flow", "Funds Flow", CategoryFinancial, true),
        new("cash-bank-summary", "Cash / Bank Summary", CategoryFinancial, true),
        new("account-group-summary", "Account Group Summary", CategoryFinancial, true),
        new("group-vouchers", "Group Vouchers", CategoryFinancial, true),
        new("negative-ledgers", "Negative Ledgers", CategoryFinancial, true),
        new("overdue-receivables", "Overdue Receivables", CategoryFinancial, true),
        new("overdue-payables", "Overdue Payables", CategoryFinancial, true),
        new("cancelled-vouchers", "Cancelled Vouchers", CategoryFinancial, false),
        new("post-dated-vouchers", "Post Dated Vouchers", CategoryFinancial, false),

        new("stock-summary", "Stock Summary", CategoryInventory, true),
        new("gross-profit-item-wise", "Gross Profit (Item Wise)", CategoryInventory, true),
        new("group-profitability", "Group Profitability", CategoryInventory, true),
        new("stock-ageing", "Stock Ageing Analysis", CategoryInventory, true),
        new("movement-item-wise", "Movement Analysis — Item-Wise", CategoryInventory, true),
        new("stock-group-analysis", "Movement Analysis — Stock Group Wise", CategoryInventory, true),
        new("mfg-journal-register", "Manufacturing Journal Register", CategoryInventory, true),
        new("stock-transfer-register", "Stock Transfer Register", CategoryInventory, true),
        new("physical-stock-register", "Physical Stock Register", CategoryInventory, true),
        new("movement-item-category-wise", "Movement Analysis — HSN Categorywise", CategoryInventory, true),
        new("stock-query", "Stock Query", CategoryInventory, false),
        new("stock-group-summary", "Stock Group Summary", CategoryInventory, false),
        new("stock-category-summary", "Stock Category Summary", CategoryInventory, false),
        new("cost-estimation", "Cost Estimation", CategoryInventory, false),
        new("negative-stock", "Negative Stock", CategoryInventory, false),
        new("low-stock", "Low Stock", CategoryInventory, false),
        new("out-of-stock", "Out of Stock", CategoryInventory, false),
        new("stock-valuation-history", "Stock Valuation History", CategoryInventory, false),
        new("network-stock", "Stock at Other Branches", CategoryInventory, false),
        new("network-stock-short", "Short Here, Available at Other Branches", CategoryInventory, false),

        new("gst-summary", "GST Summary", CategoryStatutory, true),
        new("hsn-summary", "HSN/SAC Summary", CategoryStatutory, true),

        new("high-moving-items", "High Moving Items List", CategoryBusinessMonitor, true),
        new("high-margin-items", "High Margin Item List", CategoryBusinessMonitor, true),
        new("non-moving-items", "Non Moving Item Report", CategoryBusinessMonitor, true),
        new("top-customer-list", "Top Customer List", CategoryBusinessMonitor, true),
        new("top-supplier-list", "Top Supplier List", CategoryBusinessMonitor, true),
        new("key-material-supplier", "Key Material Supplier", CategoryBusinessMonitor, true),
        new("reward-points", "Reward Points Report", CategoryBusinessMonitor, true),
        new("top-gp-customers", "Top GP Provider Customer List", CategoryBusinessMonitor, true),
        new("dealer-qty-sales-analysis", "Dealer Qty Sales Analysis", CategoryBusinessMonitor, true),
        new("sales-order-fulfilment", "Sales Order vs Dispatch (ordered, dispatched and pending quantity item-wise)", CategoryBusinessMonitor, true),
        new("supplier-tieup-progress", "Supplier Tie-up Progress (purchase targets, slabs and rewards)", CategoryBusinessMonitor, true),
        new("quick-highlights", "Quick Highlights - Top 5 Priorities (overdue bills, items sold below cost, dead stock, cash shortfall)", CategoryBusinessMonitor, true),
        new("business-dashboard", "Business Dashboard (owner's home screen: sales, profit, cash, outstandings)", CategoryBusinessMonitor, true),
        new("top-customers-month-year", "Top Customers (This Month and Year)", CategoryBusinessMonitor, true),
        new("top-moving-products-month", "Top Moving Products (This Month)", CategoryBusinessMonitor, true),
        new("top-receivables-debtor-balances", "Top Receivables (Debtor Balances)", CategoryBusinessMonitor, true),
        new("monthwise-business-trend", "Monthwise Business Trend", CategoryBusinessMonitor, true),
        new("salesmen-performance", "Salesmen Performance", CategoryBusinessMonitor, true),
        new("salesmen-receivable", "Salesmen Receivable", CategoryBusinessMonitor, true),
        new("salesmen-overdue", "Salesmen Over Due", CategoryBusinessMonitor, true),
        new("counter-salesmen-performance", "Counter Salesmen Performance", CategoryBusinessMonitor, true),
        new("bad-debtor", "Bad Debtor", CategoryBusinessMonitor, true),
        new("cash-daybook", "Cash Daybook", CategoryBusinessMonitor, true),
        new("business-flash", "Business Flash (the day's or period's business on one card - for managers and cashiers)", CategoryBusinessMonitor, true),
        new("loan-details", "Loan Details", CategoryBusinessMonitor, true),
        new("trading-pl", "Trading PL", CategoryBusinessMonitor, true),
        new("gp-pl", "GP PL", CategoryBusinessMonitor, true),
        new("profit-fund-movement", "Profit Fund Movement", CategoryBusinessMonitor, true)
    };

    /// <summary>
    /// Static field initializers run in textual order, so this field and ByKey must stay below All.
    /// Moved above it, they would read a null All and throw during type initialization. Keys that
    /// differ only by case collapse silently here, whereas ByKey throws on them.
    /// </summary>
    private static readonly HashSet<string> KeySet = new(All.Select(r => r.Key), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Uses the same OrdinalIgnoreCase comparer as KeySet, so Exists and Find agree on every input.
    /// For example, "Stock-Summary" reaches the "stock-summary" entry in both.
    /// </summary>
    private static readonly Dictionary<string, ReportKeyItem> ByKey =
        All.ToDictionary(r => r.Key, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Tests membership in KeySet, ignoring case. The key is not trimmed, so " cash-flow" with a
    /// leading space is reported as missing. A null key gives false, because HashSet accepts null
    /// lookups.
    /// </summary>
    public static bool Exists(string key) => KeySet.Contains(key);

    /// <summary>
    /// Returns the matching entry ignoring case, or the type's default when the key is unknown. For
    /// example, Find("GST-SUMMARY") yields the GST Summary entry. Unlike Exists, a null key throws
    /// here, because Dictionary rejects null keys.
    /// </summary>
    public static ReportKeyItem? Find(string key) => ByKey.GetValueOrDefault(key);
}
