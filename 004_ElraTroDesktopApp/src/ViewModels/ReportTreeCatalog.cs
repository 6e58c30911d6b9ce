/*
 * Defines a fixed, read-only tree of report entries and a case-insensitive lookup by Id across
 * that tree. Every node carries an Id, a Label, a Description and a Color. A node either groups
 * further nodes through Children or points at a runnable report through ReportKey, and some leaves
 * also carry a single Shortcut. Roots is built once when the static class is first used. FindNode
 * then walks it depth-first in declaration order. Because some Ids repeat in different branches,
 * where a node sits in this list decides which node a lookup returns.
 */
using System;
using System.Collections.Generic;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// Holds only static state: the Roots tree and the FindNode lookup over it. Nothing here changes
/// the tree after it is built, so the node order, Ids and nesting written below are the whole
/// contract. To add a report, insert a leaf with a ReportKey under the right group. To add a group,
/// give it Children and leave ReportKey unset. That is the pattern every group node in this catalog
/// follows, and every leaf here sets a ReportKey.
/// </summary>
public static class ReportTreeCatalog
{
    /// <summary>
    /// The five top-level groups, in display order: accounting, inventory, statutory, exceptions
    /// and business monitor. The tree nests at most four levels deep, for example accounting &gt;
    /// accounts-book &gt; summary &gt; cash-bank-book, or accounting &gt; statement-of-accounts
    /// &gt; outstandings &gt; receivables. Ids are not unique across the tree: "summary",
    /// "registers" and "ledger" each appear twice, and "business-monitor" is both a root Id and a
    /// leaf's ReportKey. The Shortcut values that are set (B, P, F3, T, L, Y, R, S, U, J, M, Z, V,
    /// G, K) are all distinct from one another.
    /// </summary>
    public static readonly IReadOnlyList<ReportTreeNode> Roots = new List<ReportTreeNode>
    {
        new()
        {
            // First root, so FindNode checks it and its whole subtree before any other root. Its
            // Color is a "#RRGGBB" hex string, like every Color in the catalog. Its Description
            // summarises the branches below it. It has no ReportKey, so selecting it can only
            // expand or browse its Children. Several of its direct children, such as Balance Sheet
            // (B), Profit & Loss (P), Day Book (F3) and Trial Balance (T), carry the catalog's
            // single-key shortcuts.
            Id = "accounting", Label = "Accounting", Color = "#1565C0",
            Description = "Trial Balance, Day Book, Cash/Funds Flow, Account Books, Statements of Accounts",
            Children = new List<ReportTreeNode>
            {
                new() { Id = "balance-sheet", Label = "Balance Sheet", Description = "Assets and Liabilities, as of a date", Color = "#1565C0", ReportKey = "balance-sheet", Shortcut = "B" },
                new() { Id = "profit-and-loss", Label = "Profit & Loss A/c", Description = "Income and Expenses, Gross and Net Profit, for a period", Color = "#2E7D32", ReportKey = "profit-and-loss", Shortcut = "P" },
                new() { Id = "day-book", Label = "Day Book", Description = "Every voucher, chronologically, for a period", Color = "#455A64", ReportKey = "day-book", Shortcut = "F3" },
                new() { Id = "ratio-analysis", Label = "Ratio Analysis", Description = "Liquidity, solvency, and profitability ratios", Color = "#6A1B9A", ReportKey = "ratio-analysis" },
                new() { Id = "trial-balance", Label = "Trial Balance", Description = "Every ledger, debit and credit, as of a date", Color = "#1565C0", ReportKey = "trial-balance", Shortcut = "T" },
                new() { Id = "cash-flow", Label = "Cash Flow", Description = "Month-wise cash inflow, outflow, and net movement", Color = "#0277BD", ReportKey = "cash-flow" },
                new() { Id = "funds-flow", Label = "Funds Flow", Description = "Month-wise working capital movement", Color = "#00695C", ReportKey = "funds-flow" },
                new()
                {
                    Id = "accounts-book", Label = "Accounts Book", Color = "#2E7D32",
                    Description = "Summaries and voucher-type registers",
                    Children = new List<ReportTreeNode>
                    {
                        new()
                        {
                            // This "summary" Id also appears under Inventory Books, and this one
                            // is declared earlier in the depth-first walk. FindNode("summary")
                            // therefore always returns this accounting Summary node. In the same
                            // way, the "ledger" leaf inside it (Ledger / Cash Book, report key
                            // "ledger-cash-book") is found before the Outstandings "ledger" leaf
                            // further down the accounting branch. Changing either of these Ids, or
                            // reordering the branches, changes which node a lookup by that Id
                            // returns.
                            Id = "summary", Label = "Summary", Color = "#2E7D32",
                            Description = "Cash/Bank Book, Ledger, Group Summary, Group Vouchers",
                            Children = new List<ReportTreeNode>
                            {
                                new() { Id = "cash-bank-book", Label = "Cash / Bank Book", Description = "Every Cash-in-Hand and Bank ledger, closing balance as of a date", Color = "#2E7D32", ReportKey = "cash-bank-summary" },
                                new() { Id = "ledger", Label = "Ledger / Cash Book", Description = "Statement of account for any one ledger", Color = "#1565C0", ReportKey = "ledger-cash-book", Shortcut = "L" },
                                new() { Id = "account-group-summary", Label = "Account Group Summary", Description = "Closing balance for every account group", Color = "#6A1B9A", ReportKey = "account-group-summary" },
                                new() { Id = "group-vouchers", Label = "Group Vouchers", Description = "Every voucher touching ledgers under a chosen group", Color = "#AD1457", ReportKey = "group-vouchers" },
                                new() { Id = "sales-study-ledgerwise", Label = "Sales Study — Ledgerwise", Description = "Monthly sales trend per customer", Color = "#F9A825", ReportKey = "sales-study-ledgerwise" },
                                new() { Id = "sales-study-groupwise", Label = "Sales Study — Group Wise", Description = "Monthly sales trend rolled up by group", Color = "#EF6C00", ReportKey = "sales-study-groupwise" },
                            },
                        },
                        new()
                        {
                            Id = "registers", Label = "Registers", Color = "#EF6C00",
                            Description = "Every voucher of one type, for a period",
                            Children = new List<ReportTreeNode>
                            {
                                new() { Id = "contra-register", Label = "Contra Register", Description = "Cash ↔ Bank transfers", Color = "#00838F", ReportKey = "contra-register" },
                                new() { Id = "payment-register", Label = "Payment Register", Description = "Every Payment voucher in a period", Color = "#C62828", ReportKey = "payment-register", Shortcut = "Y" },
                                new() { Id = "receipt-register", Label = "Receipt Register", Description = "Every Receipt voucher in a period", Color = "#2E7D32", ReportKey = "receipt-register", Shortcut = "R" },
                                new() { Id = "sales-register", Label = "Sales Register", Description = "Every Sales/POS invoice in a period", Color = "#00838F", ReportKey = "sales-register", Shortcut = "S" },
                                new() { Id = "pending-sales-orders", Label = "Pending Sales Orders", Description = "Confirmed customer Sales Orders not yet billed - process one into a Sales Bill", Color = "#3F51B5", ReportKey = "pending-sales-orders" },
                                new() { Id = "purchase-register", Label = "Purchase Register", Description = "Every Purchase invoice in a period", Color = "#6A1B9A", ReportKey = "purchase-register", Shortcut = "U" },
                                new() { Id = "journal-register", Label = "Journal Register", Description = "Every Journal voucher in a period", Color = "#455A64", ReportKey = "journal-register", Shortcut = "J" },
                                new() { Id = "debit-note-register", Label = "Debit Note Register", Description = "Every Debit Note in a period", Color = "#D84315", ReportKey = "debit-note-register" },
                                new() { Id = "credit-note-register", Label = "Credit Note Register", Description = "Every Credit Note in a period", Color = "#F9A825", ReportKey = "credit-note-register" },
                            },
                        },
                    },
                },
                new()
                {
                    Id = "statement-of-accounts", Label = "Statement of Accounts", Color = "#EF6C00",
                    Description = "Outstandings and database statistics",
                    // "Outstandings" is an umbrella node, not itself a report to run - it only holds the
                    // outstanding reports beneath it.
                    Children = new List<ReportTreeNode>(){ new() { Id = "outstandings", Label = "Outstandings", Description = "Open bills by receivable, payable, ledger, or group", Color = "#EF6C00", Children = new List<ReportTreeNode>(){ new() { Id = "receivables", Label = "Receivables", Description = "Bills owed to you", Color = "#2E7D32", ReportKey = "outstanding-receivables" }, new() { Id = "payables", Label = "Payables", Description = "Bills you owe", Color = "#C62828", ReportKey = "outstanding-payables" }, new() { Id = "ledger", Label = "Outstandings — By Ledger", Description = "Outstanding rolled up per ledger", Color = "#1565C0", ReportKey = "outstanding-by-ledger" }, new() { Id = "group", Label = "Outstandings — By Group", Description = "Outstanding rolled up per account group", Color = "#6A1B9A", ReportKey = "outstanding-by-group" }, new() { Id = "receivables-ledger-balances", Label = "Receivables — Ledger Balances", Description = "Sundry Debtors ledgers by actual closing balance", Color = "#2E7D32", ReportKey = "receivables-ledger-balances" }, new() { Id = "payables-ledger-balances", Label = "Payables — Ledger Balances", Description = "Sundry Creditors ledgers by actual closing balance", Color = "#C62828", ReportKey = "payables-ledger-balances" }, new() { Id = "account-group-ageing", Label = "Ageing Analysis", Description = "How long outstanding bills in a group have been pending", Color = "#EF6C00", ReportKey = "account-group-ageing" } } }, new() { Id = "statistics", Label = "Statistics", Description = "Voucher and master database record counts", Color = "#00695C", ReportKey = "statistics" } },
                },
            },
        },
        new()
        {
            Id = "inventory", Label = "Inventory Reports", Color = "#2E7D32",
            Description = "Stock books, movement, ageing, and costing",
            Children = new List<ReportTreeNode>
            {
                new() { Id = "stock-summary", Label = "Stock Summary", Description = "Current balance and value of every item", Color = "#2E7D32", ReportKey = "stock-summary" },
                new() { Id = "network-stock", Label = "Stock at Other Branches", Description = "Which branch holds an item (from HQ) - before confirming an order", Color = "#00695C", ReportKey = "network-stock" },
                new() { Id = "network-stock-short", Label = "Short Here, Available at Other Branches", Description = "Out of stock here, held at another branch - ask HQ for a transfer", Color = "#00695C", ReportKey = "network-stock-short" },
                new()
                {
                    Id = "inventory-books", Label = "Inventory Books", Color = "#2E7D32",
                    Description = "Summaries and voucher-type registers",
                    Children = new List<ReportTreeNode>
                    {
                        new()
                        {
                            // Shares the Id "summary" with the accounting Summary node declared
                            // earlier. It is also visited later by FindNode, so a lookup for
                            // "summary" never reaches this node and stops at the accounting one.
                            // The sibling "registers" node below is in the same position. Code
                            // that needs this inventory node has to reach it by walking Roots and
                            // Children directly, or by giving it an Id that appears nowhere else
                            // in the tree.
                            Id = "summary", Label = "Summary", Color = "#2E7D32",
                            Description = "Stock Items, Stock Group & Category Summary",
                            // Stock Items reuses the exact stock-summary report key.
                            Children = new List<ReportTreeNode>
                            {
                                new() { Id = "stock-items", Label = "Stock Items", Description = "Current balance and value of every item", Color = "#2E7D32", ReportKey = "stock-summary" },
                                new() { Id = "stock-group-summary", Label = "Stock Group Summary", Description = "Closing quantity and value by Stock Group", Color = "#00838F", ReportKey = "stock-group-summary" },
                                new() { Id = "stock-category-summary", Label = "Stock Category Summary", Description = "Closing quantity and value by stock category", Color = "#AD1457", ReportKey = "stock-category-summary" },
                            },
                        },
                        new()
                        {
                            Id = "registers", Label = "Registers", Color = "#EF6C00",
                            Description = "Stock Transfer, Manufacturing Journal, Physical Stock",
                            Children = new List<ReportTreeNode>
                            {
                                new() { Id = "stock-transfer-register", Label = "Stock Transfer Register", Description = "Every Stock Journal (transfer) voucher in a period", Color = "#00838F", ReportKey = "stock-transfer-register" },
                                new() { Id = "mfg-journal-register", Label = "Manufacturing Journal Register", Description = "Every Manufacturing Journal voucher in a period", Color = "#4527A0", ReportKey = "mfg-journal-register", Shortcut = "M" },
                                new() { Id = "physical-stock-register", Label = "Physical Stock Register", Description = "Every Physical Stock voucher in a period", Color = "#2E7D32", ReportKey = "physical-stock-register" },
                            },
                        },
                    },
                },
                new()
                {
                    Id = "statement-of-inventory", Label = "Statement of Inventory", Color = "#C62828",
                    Description = "Stock Query, Movement/Ageing Analysis, Cost Estimation",
                    Children = new List<ReportTreeNode>
                    {
                        new() { Id = "stock-query", Label = "Stock Query", Description = "On-hand quantity and value lookup for one item", Color = "#1565C0", ReportKey = "stock-query", Shortcut = "Z" },
                        new() { Id = "stock-costing-compare", Label = "Stock Costing Comparison", Description = "Closing stock under FIFO, LIFO, average and every other costing method, side by side", Color = "#6A1B9A", ReportKey = "stock-costing-compare" },
                        new()
                        {
                            Id = "movement-analysis", Label = "Movement Analysis", Color = "#C62828",
                            Description = "Inward/outward movement, by group, category, item, or ledger",
                            // "Account Group Analysis"/"Account Ledger Analysis" run the existing group-movement/
                            // ledger-movement reports rather than new ones.
                            Children = new List<ReportTreeNode>
                            {
                                new() { Id = "stock-group-analysis", Label = "Stock Group Analysis", Description = "Inward/outward movement by Stock Group", Color = "#00838F", ReportKey = "stock-group-analysis" },
                                new() { Id = "stock-category-analysis", Label = "Stock Category Analysis", Description = "Movement rolled up by stock category", Color = "#AD1457", ReportKey = "movement-item-category-wise" },
                                new() { Id = "stock-item-analysis", Label = "Stock Item Analysis", Description = "Opening/inward/outward/closing per item", Color = "#2E7D32", ReportKey = "movement-item-wise", Shortcut = "V" },
                                new() { Id = "account-group-analysis", Label = "Account Group Analysis", Description = "Ledger movement rolled up by account group", Color = "#6A1B9A", ReportKey = "group-movement" },
                                new() { Id = "account-ledger-analysis", Label = "Account Ledger Analysis", Description = "Opening/inward/outward/closing per ledger", Color = "#1565C0", ReportKey = "ledger-movement" },
                            },
                        },
                        new() { Id = "ageing-analysis", Label = "Ageing Analysis", Description = "How long current stock has been sitting", Color = "#EF6C00", ReportKey = "stock-ageing", Shortcut = "G" },
                        new() { Id = "cost-estimation", Label = "Cost Estimation", Description = "Projected cost of a manufactured item from its Bill of Materials", Color = "#4527A0", ReportKey = "cost-estimation" },
                        new() { Id = "gross-profit-item-wise", Label = "Gross Profit (Item Wise)", Description = "FIFO sales value, cost, and margin per item", Color = "#1565C0", ReportKey = "gross-profit-item-wise" },
                        new() { Id = "group-profitability", Label = "Group Profitability", Description = "Gross profit rolled up by Item Group", Color = "#6A1B9A", ReportKey = "group-profitability" },
                    },
                },
                new() { Id = "daily-stock-register", Label = "Daily Stock Comparison Register", Description = "Day-by-day physical stock of raw materials and finished goods", Color = "#0F766E", ReportKey = "daily-stock-register" },
                new() { Id = "low-stock", Label = "Low Stock Alert", Description = "Items at or below their reorder level", Color = "#D98E04", ReportKey = "low-stock" },
                new() { Id = "out-of-stock", Label = "Out of Stock", Description = "Items with nothing left to sell", Color = "#D43750", ReportKey = "out-of-stock" },
                new() { Id = "stock-valuation-history", Label = "Stock Valuation History", Description = "Closing stock values entered over time", Color = "#00838F", ReportKey = "stock-valuation-history" },
            },
        },
        new()
        {
            Id = "statutory",
            Label = "Statutory Reports",
            Color = "#C62828",
            Description = "GST returns, reconciliation, and tax summaries",
            Children = new List<ReportTreeNode>
            {
                new() { Id = "gst-returns", Label = "GST Returns & Hub", Description = "GSTR-1, GSTR-3B, e-Way Bill, e-Invoice, GSTR-2 Reconciliation", Color = "#C62828", ReportKey = "gstr-returns" },
                new() { Id = "gstr-1", Label = "GSTR-1 Outward Supplies", Description = "Outward supplies tax return with invoice breakdown", Color = "#C62828", ReportKey = "gstr-1" },
                new() { Id = "gstr-3b", Label = "GSTR-3B Summary Return", Description = "Summary return of outward and inward supplies", Color = "#AD1457", ReportKey = "gstr-3b" },
                new() { Id = "gstr-2-recon", Label = "GSTR-2A/2B Reconciliation", Description = "Match purchases against portal 2A/2B returns", Color = "#00838F", ReportKey = "gstr-2-recon" },
                new() { Id = "eway-bill", Label = "e-Way Bill Register", Description = "e-Way Bill tracking from posted vouchers", Color = "#6A1B9A", ReportKey = "eway-bill" },
                new() { Id = "e-invoice", Label = "e-Invoice Register", Description = "e-Invoice IRN status tracking from posted vouchers", Color = "#00695C", ReportKey = "e-invoice" },
                new() { Id = "tds-tcs", Label = "TDS / TCS Register", Description = "TDS and TCS statutory deduction registers", Color = "#D84315", ReportKey = "tds-tcs" },
                new() { Id = "gst-summary", Label = "GST Summary", Description = "Output/input tax summary by rate for a period", Color = "#C62828", ReportKey = "gst-summary" },
                new() { Id = "hsn-summary", Label = "HSN/SAC Summary", Description = "Taxable value and tax by HSN/SAC code", Color = "#00695C", ReportKey = "hsn-summary" },
                new() { Id = "sales-tax-register-summary", Label = "Sales - Tax Register Summary", Description = "Day-wise starting / ending bill no. with taxable value and tax per GST rate", Color = "#AD1457", ReportKey = "sales-tax-register-summary" },
                new() { Id = "sales-tax-register-detailed", Label = "Sales - Tax Register Detailed", Description = "Every sales bill with party, GSTIN and taxable value / CGST / SGST / IGST per GST rate", Color = "#6A1B9A", ReportKey = "sales-tax-register-detailed" },
            },
        },
        new()
        {
            Id = "exceptions",
            Label = "Exception Reports",
            Color = "#D84315",
            Description = "Vouchers and balances that need attention",
            Children = new List<ReportTreeNode>
            {
                new() { Id = "cancelled-vouchers", Label = "Cancelled Vouchers", Description = "Every voucher marked Cancelled", Color = "#C62828", ReportKey = "cancelled-vouchers" },
                new() { Id = "post-dated-vouchers", Label = "Post Dated Vouchers", Description = "Vouchers dated after today, not yet effective", Color = "#455A64", ReportKey = "post-dated-vouchers" },
                new() { Id = "negative-ledgers", Label = "Negative Ledgers", Description = "Ledgers whose balance has crossed to the wrong side", Color = "#C62828", ReportKey = "negative-ledgers" },
                new() { Id = "negative-stock", Label = "Negative Stock", Description = "Items with a negative on-hand quantity", Color = "#AD1457", ReportKey = "negative-stock" },
                new() { Id = "overdue-receivables", Label = "Overdue Receivables", Description = "Receivable bills past their due date", Color = "#EF6C00", ReportKey = "overdue-receivables" },
                new() { Id = "overdue-payables", Label = "Overdue Payables", Description = "Payable bills past their due date", Color = "#6A1B9A", ReportKey = "overdue-payables" },
            },
        },
        new()
        {
            Id = "business-monitor",
            Label = "Business Monitor",
            Color = "#00838F",
            Description = "High moving & high margin items, non-moving stock, rankings and trend",
            Children = new List<ReportTreeNode>
            {
                new() { Id = "business-monitor-hub", Label = "Business Monitor Dashboard", Description = "Statistics, cash day book, ratios and top customers on one screen", Color = "#00838F", ReportKey = "business-monitor", Shortcut = "K" },
                new() { Id = "high-moving-items", Label = "High Moving Items List", Description = "Fastest-selling items, running month by default", Color = "#2E7D32", ReportKey = "high-moving-items" },
                new() { Id = "high-margin-items", Label = "High Margin Item List", Description = "Items ranked by Gross Profit value and GP%", Color = "#1565C0", ReportKey = "high-margin-items" },
                new() { Id = "non-moving-items", Label = "Non Moving Item Report", Description = "Stock sitting idle — days since last sale", Color = "#C62828", ReportKey = "non-moving-items" },
                new() { Id = "bad-debtor", Label = "Bad Debtor Report", Description = "Dormant debtors with outstanding balances — uses account group & days term configured in Report Configuration", Color = "#D32F2F", ReportKey = "bad-debtor" },
                new() { Id = "top-customer-list", Label = "Top Customer List", Description = "Highest business-giving Sundry Debtor customers", Color = "#6A1B9A", ReportKey = "top-customer-list" },
                new() { Id = "top-supplier-list", Label = "Top Supplier List", Description = "Highest purchase-value Sundry Creditor suppliers", Color = "#AD1457", ReportKey = "top-supplier-list" },
                new() { Id = "key-material-supplier", Label = "Key Material Supplier", Description = "Key raw materials ranked by purchase value and top suppliers", Color = "#795548", ReportKey = "key-material-supplier" },
                new() { Id = "reward-points", Label = "Reward Points Report", Description = "Customers ranked by reward points earned and live redeemable balance", Color = "#AD1457", ReportKey = "reward-points" },
                new() { Id = "top-gp-customers", Label = "Top GP Provider Customer List", Description = "Customers ranked by actual Gross Profit generated from sales", Color = "#EF6C00", ReportKey = "top-gp-customers" },
                new()
                {
                    Id = "sales-order-fulfilment", Label = "Sales Order vs Dispatch", Color = "#3F51B5",
                    Description = "Customer demand item-wise: ordered, dispatched and pending quantity of Sales Orders, with stock in hand and what to produce or buy",
                    ReportKey = "sales-order-fulfilment"
                },
                new() { Id = "dealer-qty-sales-analysis", Label = "Dealer Qty Sales Analysis", Description = "Month-wise quantity trend per dealer for chosen item group with growth benchmark", Color = "#00838F", ReportKey = "dealer-qty-sales-analysis" },
                new()
                {
                    Id = "dashboard-tiles", Label = "Dashboard Tiles", Color = "#1565C0",
                    Description = "The Dashboard's tiles as their own reports: top customers, top moving products, top receivables and the 6-month trend",
                    Children = new List<ReportTreeNode>()
                    {
                        new() { Id = "top-customers-month-year", Label = "Top Customers (This Month & Year)", Description = "Best customers this month and this financial year side by side", Color = "#2E7D32", ReportKey = "top-customers-month-year" },
                        new() { Id = "top-moving-products-month", Label = "Top Moving Products (This Month)", Description = "Best-selling items this month with ranking", Color = "#1565C0", ReportKey = "top-moving-products-month" },
                        new() { Id = "top-receivables-debtor-balances", Label = "Top Receivables (Debtor Balances)", Description = "Customers who owe you the most", Color = "#0288D1", ReportKey = "top-receivables-debtor-balances" },
                        new() { Id = "monthwise-business-trend", Label = "Monthwise Business Trend", Description = "Sales, purchase and profit month by month", Color = "#00838F", ReportKey = "monthwise-business-trend" },
                    }
                },
                // Umbrella node for the per-salesman/counter-salesman reports.
                new()
                {
                  Id = "salesmen-reports", Label = "Salesmen", Color = "#2E7D32",
                  Description = "Field and counter salesmen: performance, what their customers owe and what is overdue",
                  Children = new List<ReportTreeNode>
                  {
                    new() { Id = "salesmen-performance", Label = "Salesmen Performance", Description = "Field salesmen performance, core customer relationships and monthly revenue", Color = "#2E7D32", ReportKey = "salesmen-performance" },
                    new() { Id = "counter-salesmen-performance", Label = "Counter Salesmen Performance", Description = "POS counter sales rankings, billing count, basket size and units sold", Color = "#00838F", ReportKey = "counter-salesmen-performance" },
                    new() { Id = "salesmen-receivable", Label = "Salesmen Receivable", Description = "What each salesman's customers still owe, as on a date", Color = "#1565C0", ReportKey = "salesmen-receivable" },
                    new() { Id = "salesmen-overdue", Label = "Salesmen Over Due", Description = "Bills past their due date, per salesman", Color = "#C62828", ReportKey = "salesmen-overdue" },
                  }
                },
                new() { Id = "business-flash", Label = "Business Flash", Description = "The day's business on one card - sales, payment modes, cash, cashiers, top items", Color = "#F57C00", ReportKey = "business-flash" },
                new() { Id = "cash-daybook", Label = "Cash Daybook", Description = "Smart DayBook format with cash in hand, expenses and denominations", Color = "#00897B", ReportKey = "cash-daybook" },
                new() { Id = "loan-details", Label = "Loan Details", Description = "Loan statements under Loans (Liability) and subgroups with movement", Color = "#1E88E5", ReportKey = "loan-details" },
                new() { Id = "trading-pl", Label = "Trading PL", Description = "Profit & Loss in vertical form, or month by month side by side - same figures as the Profit & Loss", Color = "#2E7D32", ReportKey = "trading-pl" },
                new() { Id = "target-performance-dashboard", Label = "Target & Performance Dashboard", Description = "Monthly sales / production targets vs achievement and projected month-end profit", Color = "#7C3AED", ReportKey = "target-performance-dashboard" },
                new() { Id = "profit-fund-movement", Label = "Profit Fund Movement", Description = "Where the period's net profit went inside the business", Color = "#00838F", ReportKey = "profit-fund-movement" },
                new() { Id = "my-proposals", Label = "My Proposals", Description = "Payment proposals you raised and their approval status", Color = "#5D4037", ReportKey = "my-proposals" },
            },
        },
    };

    /// <summary>
    /// Returns the first node whose Id equals id, ignoring case, searching depth-first in
    /// declaration order. A node is checked before its Children, and a node's whole subtree is
    /// searched before its next sibling. For example, FindNode("Trial-Balance") matches the
    /// "trial-balance" leaf under accounting. FindNode("business-monitor") returns the Business
    /// Monitor root group, not the dashboard leaf whose ReportKey is "business-monitor", because
    /// only Id is compared and ReportKey is never looked at. Returns null when the walk finishes
    /// without a match.
    /// </summary>
    public static ReportTreeNode? FindNode(string id, IEnumerable<ReportTreeNode>? nodes = null)
    {
        // A null or omitted nodes argument means the search starts at the top of the catalog.
        // Callers can therefore call FindNode(id) without passing Roots. The recursive step below
        // passes each node's Children through this same parameter, so the same substitution
        // applies to any Children value that arrives as null.
        nodes ??= Roots;

        // Walks one level in list order and returns on the first hit, so the order in which
        // siblings are declared in Roots decides which of several same-Id nodes is found. For
        // "registers", the walk goes accounting > balance-sheet … funds-flow > accounts-book >
        // summary and its leaves > registers. There it matches the accounting Registers node
        // before the inventory branch is ever entered.
        foreach (var node in nodes)
        {
            // The node itself is tested before its descendants, so a group whose Id matches is
            // returned even if a descendant has the same Id. OrdinalIgnoreCase compares characters
            // without culture rules and without regard to letter case. For example, "STOCK-QUERY"
            // and "stock-query" both match the Stock Query leaf. Any difference in hyphens or
            // spelling, though, still counts as a mismatch.
            if (node.Id.Equals(id, System.StringComparison.OrdinalIgnoreCase))
                return node;

            // Recurses into this node's subtree before moving on to the next sibling, which is
            // what makes the search depth-first rather than level by level. A match deep under an
            // earlier sibling therefore beats a shallower match under a later one. For example,
            // "ledger" is found three levels down inside accounts-book before the walk reaches
            // statement-of-accounts, where a second "ledger" leaf sits.
            var child = FindNode(id, node.Children);
            // A null result from the subtree means "not found there", so the loop moves on to the
            // next sibling. Any non-null result is passed straight up through every level of
            // recursion unchanged. The first match found anywhere in the walk is therefore the one
            // the outermost call returns.
            if (child is not null)
                return child;
        }

        // Reached only after every node at this level, and all of their subtrees, have been
        // checked without a match. Inside a recursive call this null just tells the caller to keep
        // scanning its own siblings. From the outermost call it means the id matches no node in
        // the tree.
        return null;
    }
}
