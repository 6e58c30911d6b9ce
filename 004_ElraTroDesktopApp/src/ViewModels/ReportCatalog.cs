/*
 * Builds a fixed, read-only catalogue of the report definitions the desktop app offers. Each entry
 * pairs a key, title, category, description, request path and parameter kind, and its initializer
 * properties add details such as a dedicated screen, a picker, extra query text or a row filter
 * run on returned JSON rows. Lenient JSON helpers read fields from those rows so that the stock
 * and ledger-group filters can work on raw JsonElement data. Builder methods stamp out voucher
 * registers and group-company variants with shared defaults, and `with` expressions change single
 * fields afterwards. Static fields initialise in textual order, so LowStock and OutOfStock sit
 * above All, which holds those same instances.
 */
using System.Text.Json;

using BranoRel.Domain.Enums;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>Every report the desktop app opens, and what it asks for.</summary>
public static class ReportCatalog
{
    /// <summary>
    /// The four category labels passed as the category argument of most entries. Register defaults
    /// to Fin, so the inventory registers (manufacturing journal, stock transfer, physical stock)
    /// must pass Inv explicitly. Reusing these constants instead of retyping the text keeps entries
    /// of one section on the exact same string.
    /// </summary>
    private const string Fin = "Financial", Inv = "Inventory", Stat = "Statutory", Biz = "Business Monitor";

    /// <summary>Quantity under which an item without a reorder level counts as low on stock.</summary>
    public const decimal LowStockThreshold = 5m;

    /// <remarks>Low when the quantity is at or below its reorder level, or under five units when none is set.
    /// Items with nothing left are out of stock, not low.</remarks>
    public static bool IsLowStock(decimal quantity, decimal reorderLevel)
        => quantity > 0
           && (reorderLevel > 0 ? quantity <= reorderLevel : quantity < LowStockThreshold);

    /// <summary>
    /// True only when the property exists, holds a JSON string, and contains the given text once
    /// spaces are removed from both sides, compared ordinal and case-insensitive. For example, a
    /// groupName of "sundrydebtors" or "Sundry Debtors (North)" matches "Sundry Debtors". A missing
    /// property, a JSON null or a number gives false, so a row filter built on this drops such
    /// rows.
    /// </summary>
    private static bool Str(JsonElement row, string name, string contains)
        => row.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
           && (v.GetString() ?? "").Replace(" ", "").Contains(
               contains.Replace(" ", ""), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads a numeric property as decimal, and yields 0 when the property is missing or is not a
    /// JSON number (a null, or a quoted "12", also reads as 0). That zero default shapes the
    /// filters. A missing reorderLevel falls back to the fixed threshold in IsLowStock. A missing
    /// currentStockQty fails the `quantity &gt; 0` test and lands in Out of Stock. A number too
    /// large for decimal makes GetDecimal throw instead of returning 0. Internal so other types in
    /// the assembly can read rows the same way.
    /// </summary>
    internal static decimal Num(JsonElement row, string name)
        => row.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDecimal() : 0m;

    /// <summary>
    /// A row counts as active unless isActive is present and is the JSON literal false. A missing
    /// flag, true, null, or the string "false" all count as active.
    /// </summary>
    private static bool Active(JsonElement row)
        => !row.TryGetProperty("isActive", out var v) || v.ValueKind != JsonValueKind.False;

    /// <summary>
    /// Keeps active rows whose productType does not contain "Service", matched through Str, so case
    /// and spaces are ignored. A row with no productType passes. Low Stock and Out of Stock use
    /// this check. The negative-stock filter checks only quantity, so an inactive item or a service
    /// with a negative quantity still appears there.
    /// </summary>
    private static bool IsStocked(JsonElement row)
        => Active(row) && !Str(row, "productType", "Service");

    // ---- builders ----------------------------------------------------------

    private static ReportDefinition Register(string key, string title, VoucherCategory cat, string category = Fin)
        => new(key, title, category,
               $"All {title.Replace(" Register", "").ToLowerInvariant()} vouchers for a period", "", ReportParams.Period)
            { Screen = ReportScreen.VoucherRegister, RegisterCategory = cat };

    /// <summary>
    /// Builds a group-company variant. The key gets a "group-" prefix, so G("trial-balance", …)
    /// yields "group-trial-balance" and never collides with the plain "trial-balance" entry in All.
    /// The category is always Grp and GroupScoped is set. Entries in Group then use `with` to
    /// change single fields such as AsOfParamName, ToParamName or SinglePage.
    /// </summary>
    private static ReportDefinition G(string key, string title, string desc, string path, ReportParams p)
        => new("group-" + key, title, Grp, desc, path, p) { GroupScoped = true };

    /// <summary>
    /// A const, so its value is fixed at compile time and is usable by G and by the Group list even
    /// though it is declared below G, with no dependence on static initialisation order.
    /// </summary>
    private const string Grp = "Group Company";

    // ---- stand-alone reports -----------------------------------------------

    public static readonly ReportDefinition PriceLists = new("price-lists", "Price Lists", Inv,
        "Price lists with their slab names and validity", "pricelists", ReportParams.None);

    /// <summary>
    /// Requests stock-items with no parameters and keeps rows that pass IsStocked and IsLowStock.
    /// Traced cases: quantity 3 with reorder level 10 is low; 12 with 10 is not; 4 with no reorder
    /// level (reads 0) is low because 4 &lt; 5; 5 with none is not; 0 is excluded and shows under
    /// Out of Stock. The description formats the threshold with "0", so 5m prints as "5". It is a
    /// named field so All can embed this same instance, and it must stay above All or All would
    /// capture null.
    /// </summary>
    public static readonly ReportDefinition LowStock = new("low-stock", "Low Stock", Inv,
        $"Items at or below their reorder level (fewer than {LowStockThreshold:0} when none is set)",
        "stock-items", ReportParams.None)
        { RowFilter = r => IsStocked(r) && IsLowStock(Num(r, "currentStockQty"), Num(r, "reorderLevel")) };

    /// <summary>
    /// Keeps stocked, active rows whose quantity is zero or below. Negative quantities therefore
    /// show both here and under Negative Stock. A row without currentStockQty reads 0 through Num
    /// and is listed here. Like LowStock, it is declared above All so that the list holds an
    /// initialised instance.
    /// </summary>
    public static readonly ReportDefinition OutOfStock = new("out-of-stock", "Out of Stock", Inv,
        "Items with nothing left to sell", "stock-items", ReportParams.None)
        { RowFilter = r => IsStocked(r) && Num(r, "currentStockQty") <= 0 };

    // ---- the catalogue -----------------------------------------------------

    public static readonly IReadOnlyList<ReportDefinition> All = new List<ReportDefinition>
    {
        // Financial
        new("day-book", "Day Book", Fin, "All vouchers by date: view, edit, print, approve", "", ReportParams.None)
            { Screen = ReportScreen.DayBook, Shortcut = "F3" },
        new("pending-sales-orders", "Pending Sales Orders", Fin,
            "Confirmed customer Sales Orders not yet billed", "", ReportParams.None)
            { Screen = ReportScreen.PendingSalesOrders },
        new("trial-balance", "Trial Balance", Fin, "Group-wise opening, debit, credit and closing balances", "", ReportParams.Period)
            { Screen = ReportScreen.TrialBalance, Shortcut = "T" },
        new("profit-and-loss", "Profit & Loss", Fin, "Gross profit, income, expenses and net profit", "", ReportParams.Period)
            { Screen = ReportScreen.ProfitAndLoss, Shortcut = "P" },
        new("balance-sheet", "Balance Sheet", Fin, "Assets, liabilities and capital as on a date", "", ReportParams.AsOf)
            { Screen = ReportScreen.BalanceSheet, Shortcut = "B" },
        new("outstanding-bills", "Outstanding Bills", Fin, "Receivables and payables, bill by bill", "", ReportParams.AsOf)
            { Screen = ReportScreen.OutstandingReceivables, Shortcut = "O" },
        new("outstanding-receivables", "Outstandings — Receivables", Fin,
            "Bills customers still have to pay", "", ReportParams.AsOf)
            { Screen = ReportScreen.OutstandingReceivables },
        new("outstanding-payables", "Outstandings — Payables", Fin,
            "Bills you still have to pay suppliers", "", ReportParams.AsOf)
            { Screen = ReportScreen.OutstandingPayables },
        new("outstanding-by-ledger", "Outstandings — By Ledger", Fin,
            "Pending bills totalled per party", "reports/outstanding-bills", ReportParams.AsOf)
            { GroupByColumn = "ledgerName" },
        new("outstanding-by-group", "Outstandings — By Group", Fin,
            "Pending bills totalled per account group", "reports/outstanding-bills", ReportParams.AsOf)
            { GroupByColumn = "accountGroupName" },
        new("receivables-ledger-balances", "Receivables — Ledger Balances", Fin,
            "Closing balance of every Sundry Debtor", "reports/trial-balance", ReportParams.AsOf)
            { RowFilter = r => Str(r, "groupName", "Sundry Debtors") },
        new("payables-ledger-balances", "Payables — Ledger Balances", Fin,
            "Closing balance of every Sundry Creditor", "reports/trial-balance", ReportParams.AsOf)
            { RowFilter = r => Str(r, "groupName", "Sundry Creditors") },
        new("account-group-ageing", "Ageing Analysis — Account Groups", Fin,
            "Pending bills of a group bucketed by age", "reports/account-group-ageing", ReportParams.AsOf)
            { Picker = ReportPicker.AccountGroup, PickerQueryName = "rootAccountGroupId" },

        Register("sales-register", "Sales Register", VoucherCategory.Sales) with { Shortcut = "S" },
        Register("pos-register", "POS Register", VoucherCategory.PosInvoice),
        Register("purchase-register", "Purchase Register", VoucherCategory.Purchase) with { Shortcut = "U" },
        Register("contra-register", "Contra Register", VoucherCategory.Contra),
        Register("payment-register", "Payment Register", VoucherCategory.Payment) with { Shortcut = "Y" },
        Register("receipt-register", "Receipt Register", VoucherCategory.Receipt) with { Shortcut = "R" },
        Register("journal-register", "Journal Register", VoucherCategory.Journal) with { Shortcut = "J" },
        Register("debit-note-register", "Debit Note Register", VoucherCategory.DebitNote),
        Register("credit-note-register", "Credit Note Register", VoucherCategory.CreditNote),

        new("ledger-cash-book", "Ledger / Cash Book", Fin, "Running balance of one account with drill-down", "", ReportParams.Period)
            { Screen = ReportScreen.LedgerStatement, Shortcut = "L" },
        new("ledger-movement", "Ledger Movement Analysis", Fin,
            "Opening, debits, credits and closing per ledger", "reports/ledger-movement", ReportParams.Period)
            { Picker = ReportPicker.AccountGroup, AccountPickerAllowsAll = true, LedgerPicker = true,
              AccountAnalysis = true },
        new("group-movement", "Account Group Movement Analysis", Fin,
            "Period movement rolled up by account group", "reports/group-movement", ReportParams.Period)
            { Picker = ReportPicker.AccountGroup, AccountPickerAllowsAll = true, AccountAnalysis = true },
        new("sales-study-ledgerwise", "Sales Study — Ledgerwise", Fin,
            "Month-wise sales per customer", "reports/sales-study", ReportParams.Period) { OnlyTable = "Ledgers" },
        new("sales-study-groupwise", "Sales Study — Group Wise", Fin,
            "Month-wise sales per account group", "reports/sales-study", ReportParams.Period) { OnlyTable = "Groups" },
        new("statistics", "Statistics (Voucher & Master Counts)", Fin,
            "How many vouchers and masters of each type", "reports/statistics", ReportParams.OptionalPeriod),
        new("ratio-analysis", "Ratio Analysis", Fin,
            "Working capital, liquidity and profitability ratios", "reports/ratio-analysis", ReportParams.OptionalPeriod)
            { ToParamName = "asOfDate" },
        new("cash-flow", "Cash Flow", Fin, "Month-wise inflow and outflow through cash and bank", "reports/cash-flow", ReportParams.OptionalPeriod),
        new("funds-flow", "Funds Flow", Fin, "Month-wise movement of working capital", "reports/funds-flow", ReportParams.OptionalPeriod),
        new("cash-bank-summary", "Cash / Bank Summary", Fin,
            "Balance of every cash and bank ledger", "reports/cash-bank-summary", ReportParams.AsOf),
        new("account-group-summary", "Account Group Summary", Fin,
            "Closing balance of every account group", "reports/account-group-summary", ReportParams.AsOf),
        new("group-vouchers", "Group Vouchers", Fin,
            "Every voucher touching a ledger of the chosen group", "reports/group-vouchers/{accountGroupId}", ReportParams.Period)
            { Picker = ReportPicker.AccountGroup },
        new("negative-ledgers", "Negative Ledgers", Fin, "Ledgers whose balance is on the wrong side", "reports/negative-ledgers", ReportParams.AsOf),
        new("overdue-receivables", "Overdue Receivables", Fin, "Customer bills past their due date",
            "reports/outstanding-bills", ReportParams.AsOf)
            { OnlyTable = "Receivables", RowFilter = r => Num(r, "overdueDays") > 0 },
        new("overdue-payables", "Overdue Payables", Fin, "Supplier bills past their due date",
            "reports/outstanding-bills", ReportParams.AsOf)
            { OnlyTable = "Payables", RowFilter = r => Num(r, "overdueDays") > 0 },
        new("cancelled-vouchers", "Cancelled Vouchers", Fin, "Vouchers cancelled in the period", "vouchers", ReportParams.OptionalPeriod)
            { ExtraQuery = "status=Cancelled&pageNumber=1&pageSize=500&sortDescending=true" },
        new("post-dated-vouchers", "Post Dated Vouchers", Fin, "Vouchers dated after today", "vouchers", ReportParams.None)
            { DynamicQuery = () => $"fromDate={DateTime.Today.AddDays(1):yyyy-MM-dd}&toDate={DateTime.Today.AddYears(5):yyyy-MM-dd}&pageNumber=1&pageSize=1000" },

        // Inventory
        new("stock-summary", "Stock Summary", Inv, "Opening, inward, outward and closing stock per item",
            "reports/stock-movement", ReportParams.Period),
        new("network-stock", "Stock at Other Branches", Inv,
            "Which branch holds an item (from HQ) - check before confirming an order you cannot fill here",
            "network-stock", ReportParams.None)
            { Picker = ReportPicker.ItemGroup, ItemPickerQueryName = "stockGroupId", ItemPickerAllowsAll = true },
        new("network-stock-short", "Short Here, Available at Other Branches", Inv,
            "Items out of stock here that another branch holds - ask HQ for a transfer",
            "network-stock", ReportParams.None) { ExtraQuery = "onlyShortHere=true",
            Picker = ReportPicker.ItemGroup, ItemPickerQueryName = "stockGroupId", ItemPickerAllowsAll = true },
        new("gross-profit-item-wise", "Gross Profit (Item Wise)", Inv,
            "Sales, cost and gross profit per stock item", "reports/item-profitability", ReportParams.Period),
        new("group-profitability", "Group Profitability", Inv,
            "Gross profit rolled up by item group", "reports/item-group-profitability", ReportParams.Period),
        new("stock-ageing", "Stock Ageing Analysis", Inv,
            "How long stock has been lying, in age buckets", "reports/stock-ageing", ReportParams.AsOf) { Shortcut = "G" },
        new("movement-item-wise", "Movement Analysis — Item-Wise", Inv,
            "Item-wise inward, outward, COGS and margin", "", ReportParams.Period)
            { Screen = ReportScreen.StockMovement, Shortcut = "V" },
        new("stock-group-analysis", "Movement Analysis — Stock Group Wise", Inv,
            "Inward and outward by item group", "reports/stock-group-movement", ReportParams.Period)
            { Picker = ReportPicker.ItemGroup, ItemPickerQueryName = "stockGroupId", ItemPickerAllowsAll = true,
              MovementAnalysis = true },
        Register("mfg-journal-register", "Manufacturing Journal Register", VoucherCategory.ManufacturingJournal, Inv) with
            { Shortcut = "M" },
        Register("stock-transfer-register", "Stock Transfer Register", VoucherCategory.StockJournal, Inv),
        Register("physical-stock-register", "Physical Stock Register", VoucherCategory.PhysicalStock, Inv),
        new("movement-item-category-wise", "Movement Analysis — Stock Category Wise", Inv,
            "Opening, inward, outward, closing and profit by stock category",
            "reports/item-category-movement", ReportParams.Period) { CategoryPicker = true, MovementAnalysis = true },
        new("stock-query", "Stock Query", Inv, "Live stock, value and last prices of one item", "", ReportParams.None)
            { Screen = ReportScreen.StockQuery, Shortcut = "Z" },
        new("stock-group-summary", "Stock Group Summary", Inv,
            "Opening, inwards, outwards and closing stock rolled up by stock group",
            "reports/stock-movement", ReportParams.Period),
        new("stock-category-summary", "Stock Category Summary", Inv,
            "Opening, inwards, outwards and closing stock rolled up by stock category",
            "reports/stock-movement", ReportParams.Period),
        new("cost-estimation", "Cost Estimation", Inv,
            "Component costs of manufactured items (opens Bill of Materials)", "", ReportParams.None)
            { Screen = ReportScreen.BomMaster },
        LowStock,
        OutOfStock,
        new("negative-stock", "Negative Stock", Inv, "Items whose stock has gone below zero", "stock-items", ReportParams.None)
            { RowFilter = r => Num(r, "currentStockQty") < 0 },

        // Statutory
        new("gst-summary", "GST Summary", Stat, "Output and input GST by rate for a period",
            "reports/gst-summary", ReportParams.Period)
            { DefaultLastCompletedMonth = true, GstinPicker = true },
        new("hsn-summary", "HSN/SAC Summary", Stat, "Quantity, value and tax by HSN code",
            "reports/hsn-summary", ReportParams.Period)
            { DefaultLastCompletedMonth = true, GstinPicker = true },
        new("sales-tax-register-summary", "Sales - Tax Register Summary", Stat,
            "Day-wise starting / ending bill no. with taxable value and tax per GST rate",
            "reports/sales-tax-register", ReportParams.Period)
            { RatePicker = true, DefaultLastCompletedMonth = true, GstinPicker = true },
        new("sales-tax-register-detailed", "Sales - Tax Register Detailed", Stat,
            "Every sales bill with party, GSTIN, state and taxable value / CGST / SGST / IGST per GST rate",
            "reports/sales-tax-register", ReportParams.Period)
            { RatePicker = true, DefaultLastCompletedMonth = true, GstinPicker = true },
        new("gstr-returns", "GSTR-1, GSTR-3B & 2B Reconciliation", Stat,
            "Returns, e-invoice and e-way bill registers", "", ReportParams.None)
            { Screen = ReportScreen.Compliance, ComplianceTab = 0 },
        new("gstr-1", "GSTR-1 Outward Supplies", Stat,
            "Outward supplies tax return with invoice breakdown", "", ReportParams.None)
            { Screen = ReportScreen.Compliance, ComplianceTab = 0 },
        new("gstr-3b", "GSTR-3B Summary Return", Stat,
            "Summary return of outward and inward supplies", "", ReportParams.None)
            { Screen = ReportScreen.Compliance, ComplianceTab = 1 },
        new("gstr-2-recon", "GSTR-2A/2B Reconciliation", Stat,
            "Match purchases against portal 2A/2B returns", "", ReportParams.None)
            { Screen = ReportScreen.Compliance, ComplianceTab = 2 },
        new("eway-bill", "e-Way Bill Register", Stat,
            "e-Way Bill tracking from posted vouchers", "", ReportParams.None)
            { Screen = ReportScreen.Compliance, ComplianceTab = 5 },
        new("e-invoice", "e-Invoice Register", Stat,
            "e-Invoice IRN status tracking from posted vouchers", "", ReportParams.None)
            { Screen = ReportScreen.Compliance, ComplianceTab = 4 },
        new("tds-tcs", "TDS / TCS Deductions Register", Stat,
            "TDS and TCS statutory deduction registers", "", ReportParams.None)
            { Screen = ReportScreen.Compliance, ComplianceTab = 3 },

        // Business Monitor
        new("high-moving-items", "High Moving Items List", Biz, "Fast movers to keep in stock",
            "reports/high-moving-items", ReportParams.OptionalPeriod),
        new("high-margin-items", "High Margin Item List", Biz, "Items earning the best margin",
            "reports/high-margin-items", ReportParams.OptionalPeriod),
        new("non-moving-items", "Non Moving Item Report", Biz, "Items with no sales in the period",
            "reports/non-moving-items", ReportParams.OptionalPeriod),
        new("top-customer-list", "Top Customer List", Biz, "Customers ranked by sales value",
            "reports/top-customer-list", ReportParams.OptionalPeriod),
        new("top-supplier-list", "Top Supplier List", Biz, "Suppliers ranked by purchase value",
            "reports/top-supplier-list", ReportParams.OptionalPeriod),
        new("supplier-tieup-progress", "Supplier Tie-up Progress", Biz,
            "Purchase targets agreed with suppliers - bought so far, slab and reward reached, what the next slab needs",
            "supplier-schemes/progress", ReportParams.AsOf),
        new("key-material-supplier", "Key Material Supplier", Biz, "Who supplies your most-bought items",
            "reports/key-material-supplier", ReportParams.OptionalPeriod),
        new("reward-points", "Reward Points Report", Biz, "Loyalty points earned and redeemed by customer",
            "reports/reward-points", ReportParams.OptionalPeriod),
        new("top-gp-customers", "Top GP Provider Customer List", Biz, "Customers ranked by gross profit",
            "reports/top-gp-customers", ReportParams.OptionalPeriod),
        new("sales-order-fulfilment", "Sales Order vs Dispatch", Biz,
            "Customer demand item-wise: ordered, dispatched and pending quantity of Sales Orders, with stock in hand and what to produce or buy",
            "reports/sales-order-fulfilment", ReportParams.Period),
        new("dealer-qty-sales-analysis", "Dealer Qty Sales Analysis", Biz,
            "Dealer-wise quantity sold per item group with growth", "reports/dealer-qty-sales-analysis", ReportParams.OptionalPeriod)
            { Picker = ReportPicker.AccountAndItemGroup },
        new("top-customers-month-year", "Top Customers (This Month and Year)", Biz, "Best customers this month and this year",
            "reports/top-customers-month-and-year", ReportParams.None) { ExtraQuery = "limit=15" },
        new("top-moving-products-month", "Top Moving Products (This Month)", Biz, "Best-selling items this month",
            "reports/top-moving-stock-items", ReportParams.None) { ExtraQuery = "scope=Month&take=25" },
        new("top-receivables-debtor-balances", "Top Receivables (Debtor Balances)", Biz, "Customers who owe you the most",
            "reports/top-receivables", ReportParams.AsOf) { ExtraQuery = "limit=25" },
        new("monthwise-business-trend", "Monthwise Business Trend", Biz, "Sales, purchase and profit month by month",
            "reports/monthwise-business-trend", ReportParams.OptionalPeriod) { ExtraQuery = "months=12" },
        new("salesmen-performance", "Salesmen Performance", Biz, "Sales and collections per salesman",
            "reports/salesmen-performance", ReportParams.OptionalPeriod),
        new("counter-salesmen-performance", "Counter Salesmen Performance", Biz,
            "Counter (POS) sales, bills and average bill value per counter salesman", "reports/counter-salesmen-performance",
            ReportParams.OptionalPeriod),
        new("salesmen-receivable", "Salesmen Receivable", Biz, "Outstanding from each salesman's customers",
            "reports/salesmen-receivables", ReportParams.AsOf),
        new("salesmen-overdue", "Salesmen Over Due", Biz, "Overdue bills per salesman",
            "reports/salesmen-overdue", ReportParams.AsOf),
        new("bad-debtor", "Bad Debtor", Biz, "Customers with bills overdue beyond the threshold",
            "reports/bad-debtors", ReportParams.AsOf),
        new("cash-daybook", "Cash Daybook", Biz, "Cash received and paid on a day, by voucher",
            "reports/cash-daybook", ReportParams.AsOf) { AsOfParamName = "date", SinglePage = true },
        new("business-flash", "Business Flash", Biz,
            "The day's (or a period's) business on one card: sales, returns, payment modes, cash, receipts, purchases, cashiers, top items",
            "reports/business-flash", ReportParams.OptionalPeriod) { DefaultToday = true, SinglePage = true },
        new("loan-details", "Loan Details", Biz, "Loans taken and given with movement",
            "reports/loan-details", ReportParams.OptionalPeriod),
        new("gp-pl", "GP PL", Biz, "Month-wise gross profit and loss", "reports/gp-pl", ReportParams.OptionalPeriod)
            { Picker = ReportPicker.ItemGroup, ItemPickerAllowsAll = true, DefaultLastCompletedMonth = true },
        new("trading-pl", "Trading PL", Biz,
            "Profit & Loss in vertical form, or month by month side by side - same figures as Profit & Loss",
            "", ReportParams.Period) { Screen = ReportScreen.TradingPl },
        new("profit-fund-movement", "Profit Fund Movement", Biz, "Where the period's profit went",
            "reports/profit-fund-movement", ReportParams.OptionalPeriod) { SinglePage = true },
        new("business-monitor", "Business Monitor", Biz,
            "Statistics, cash day book, ratios and top customers on one screen", "", ReportParams.None)
            { Screen = ReportScreen.BusinessMonitor, Shortcut = "K" },
        new("executive-summary", "Executive Summary", Biz, "One-page summary for the owner",
            "reports/executive-summary", ReportParams.AsOf),
        new("detailed-dashboard", "Detailed Dashboard", Biz, "Sales, purchase, cash, stock and top lists",
            "reports/detailed-dashboard", ReportParams.AsOf),
        new("quick-highlights", "Quick Highlights - Top 5 Priorities", Biz,
            "The five things to fix first - overdue bills, items sold below cost, dead stock, cash shortfall - with the parties / items behind each",
            "reports/quick-highlights", ReportParams.None),
        new("stock-valuation-history", "Stock Valuation History", Inv,
            "Closing stock values entered over time", "reports/stock-valuation-history", ReportParams.None),
        new("stock-basis", "Stock Valuation Basis", Inv, "How closing stock is being valued",
            "reports/stock-basis", ReportParams.None),
        new("stock-costing-compare", "Stock Costing Comparison", Inv,
            "Closing stock under every costing method side by side (FIFO, LIFO, average...)",
            "reports/stock-costing/compare", ReportParams.AsOf),
        new("my-proposals", "My Proposals", Biz, "Payment proposals you raised and their approval status", "", ReportParams.None)
            { Screen = ReportScreen.MyProposals },
        new("daily-stock-register", "Daily Stock Comparison Register", Inv,
            "Day-by-day physical stock of raw materials and finished goods", "daily-tracking/stock-register", ReportParams.Period)
            { CompanyAsQuery = true, FromParamName = "startDate", ToParamName = "endDate",
              DefaultPeriodDays = 7, ExtraQuery = "onlyFavourites=false" },
        new("target-performance-dashboard", "Target & Performance Dashboard", Biz,
            "Monthly sales and production targets against achievement, with projected month-end profit",
            "targets/dashboard", ReportParams.AsOf)
            { CompanyAsQuery = true, AsOfParamName = "asOnDate", Picker = ReportPicker.ItemGroup,
              ItemPickerQueryName = "stockGroupId", ItemPickerAllowsAll = true,
              Screen = ReportScreen.TargetDashboard },
    };

    // ---- group-level variants ---------------------------------------------

    public static readonly IReadOnlyList<ReportDefinition> Group = new List<ReportDefinition>
    {
        G("dashboard", "Group Dashboard", "Sales, purchase, cash, receivables and stock of every member, combined", "reports/dashboard", ReportParams.AsOf)
            with { AsOfParamName = "asOnDate" },
        G("trial-balance", "Group Trial Balance", "Every ledger group across the member companies", "reports/trial-balance", ReportParams.Period),
        G("profit-and-loss", "Group Profit & Loss", "Combined income, expenses and net profit", "reports/profit-and-loss", ReportParams.Period),
        G("balance-sheet", "Group Balance Sheet", "Combined assets and liabilities", "reports/balance-sheet", ReportParams.AsOf),
        G("ratios", "Group Ratio Analysis", "Ratios recomputed from the combined figures", "reports/ratios", ReportParams.OptionalPeriod)
            with { ToParamName = "asOnDate" },
        G("cash-bank", "Group Cash / Bank", "Cash and bank balances of every member", "reports/cash-bank", ReportParams.AsOf),
        G("sales-purchase", "Group Sales & Purchase", "Sales and purchases per member and month", "reports/sales-purchase", ReportParams.Period),
        G("outstanding", "Group Outstandings", "Receivables and payables of every member", "reports/outstanding", ReportParams.AsOf),
        G("stock-summary", "Group Stock Summary", "Opening, inward, outward and closing stock across the members", "reports/stock-summary", ReportParams.Period),
        G("targets", "Group Targets", "Target and achievement of every member", "reports/targets", ReportParams.AsOf)
            with { AsOfParamName = "asOnDate" },
        G("top-customers", "Group Top Customers", "Customers ranked by combined sales", "reports/lists/top-customers", ReportParams.OptionalPeriod),
        G("top-suppliers", "Group Top Suppliers", "Suppliers ranked by combined purchases", "reports/lists/top-suppliers", ReportParams.OptionalPeriod),
        G("top-receivables", "Group Top Receivables", "Customers who owe the group the most", "reports/lists/top-receivables", ReportParams.OptionalPeriod),
        G("high-moving", "Group High Moving Items", "Fastest-selling items across the members", "reports/lists/high-moving", ReportParams.OptionalPeriod),
        G("high-margin", "Group High Margin Items", "Items earning the best combined margin", "reports/lists/high-margin", ReportParams.OptionalPeriod),
        G("non-moving", "Group Non Moving Items", "Items not sold in the period in any member", "reports/lists/non-moving", ReportParams.OptionalPeriod),
        G("salesmen", "Group Salesmen", "Salesmen performance across the members", "reports/lists/salesmen", ReportParams.OptionalPeriod),
        G("bad-debtors", "Group Bad Debtors", "Dormant debtors of every member", "reports/lists/bad-debtors", ReportParams.OptionalPeriod),
        G("loan-details", "Group Loan Details", "Loans of every member", "reports/lists/loan-details", ReportParams.OptionalPeriod),
        G("cash-daybook", "Group Cash Daybook", "Cash received and paid on a day, every member", "reports/cash-daybook", ReportParams.AsOf)
            with { AsOfParamName = "date", SinglePage = true },
        G("profit-fund-movement", "Group Profit Fund Movement", "Where the group's profit went", "reports/profit-fund-movement", ReportParams.OptionalPeriod) with { SinglePage = true },
        G("gp-pl", "Group GP PL", "Month-wise gross profit and loss, combined", "reports/gp-pl", ReportParams.OptionalPeriod) with { DefaultLastCompletedMonth = true },
    };

    /// <summary>Keys the reports workspace knows how to render itself.</summary>
    public static readonly IReadOnlyList<string> WebRegistryKeys = new[]
    {
        "trial-balance", "profit-and-loss", "balance-sheet",
        "outstanding-bills", "outstanding-receivables", "outstanding-payables",
        "outstanding-by-ledger", "outstanding-by-group",
        "receivables-ledger-balances", "payables-ledger-balances", "account-group-ageing",
        "sales-register", "pos-register", "purchase-register", "contra-register", "payment-register",
        "receipt-register", "journal-register", "debit-note-register", "credit-note-register",
        "ledger-cash-book", "ledger-movement", "group-movement",
        "sales-study-ledgerwise", "sales-study-groupwise", "statistics", "ratio-analysis",
        "cash-flow", "funds-flow", "cash-bank-summary", "account-group-summary", "group-vouchers",
        "stock-summary", "gross-profit-item-wise", "group-profitability", "stock-ageing",
        "movement-item-wise", "stock-group-analysis", "mfg-journal-register", "stock-transfer-register",
        "physical-stock-register", "movement-item-category-wise", "stock-query",
        "stock-group-summary", "stock-category-summary", "cost-estimation",
        "gst-summary", "hsn-summary", "sales-tax-register-summary", "sales-tax-register-detailed",
        "negative-ledgers", "negative-stock", "overdue-receivables", "overdue-payables",
        "cancelled-vouchers", "post-dated-vouchers",
        "high-moving-items", "high-margin-items", "non-moving-items", "top-customer-list",
        "top-supplier-list", "key-material-supplier", "reward-points", "top-gp-customers",
        "dealer-qty-sales-analysis", "sales-order-fulfilment",
        "top-customers-month-year", "top-moving-products-month", "top-receivables-debtor-balances",
        "monthwise-business-trend", "salesmen-performance", "counter-salesmen-performance",
        "salesmen-receivable",
        "salesmen-overdue", "bad-debtor", "cash-daybook", "business-flash", "loan-details", "gp-pl",
        "profit-fund-movement",
    };
}
