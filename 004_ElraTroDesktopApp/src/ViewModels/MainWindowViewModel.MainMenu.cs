using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Core;
using ElraTro.Licensing;
using BranoRel.Application.Common;
using BranoRel.Shared;
using Microsoft.Extensions.DependencyInjection;

namespace ElraTro.Desktop.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    private void BuildMainMenu()
    {
        // ---- Factories ----
        MenuNode Report(string header, string key) =>
            new(header) { Command = OpenCatalogReportCommand, Parameter = key };

        // This makes a greyed-out placeholder. Its header gets the "(coming soon)" suffix and it
        // has no command.
        MenuNode Soon(string header) => new(header + "  (coming soon)") { IsEnabled = false };

        // A Sub node has children and no command of its own. Its header may carry an "_"
        // access-key marker.
        MenuNode Sub(string header, MenuNode[] items) => new(header) { Items = items };

        // The toolbar is built first, separately from the menu tree.
        BuildToolbar();

        // ---- File ~ Company (per the Tally-style catalogue) ----
        // Create/Open, Modify, Setup Wizard, Currency, User/Security, Backup/Restore,
        // Data/Backup, Year End, Working Date, Shut Company, Log out, Exit.
        var separator = MenuNode.Separator;
        // Lists are used for the top-level groups so entries can be added in order. Each list is
        // turned into an array when the menu is assembled.
        var fileItems = new List<MenuNode>
        {
            Item("Create / Open Company", NavigateToCompaniesCommand, "Ctrl+O", tip: "Create a new company or select one to work in"),
            Item("Modify Company", NavigateToCompanySettingsCommand, "Alt+Shift+C"),
            Item("Company Setup Wizard", OpenCompanySetupWizardCommand,
                tip: "Step-by-step: company details, GST, bank, features and printing"),
            Soon("Currency"),
            Sub("User (Security)",
            [
                Item("User Profiles", OpenRolesCommand, tip: "Roles: what each kind of user may do"),
                Item("Create / Modify Users", OpenUsersCommand),
                Item("My Profile", OpenMyProfileCommand, tip: "Your name and password"),
                Item("Support Access", OpenSupportAccessCommand),
            ]),
            separator,
            Item("Backup Data Now", BackupNowCommand),
            Item("Restore Data", OpenRestoreCompanyCommand),
            Item("Data, Backup", NavigateToDataToolsCommand,
                tip: "Backups, health check, auto-backup and old-voucher clean-up"),
            Item("Year End Process", OpenYearEndProcessCommand,
                tip: "Start the new financial year as a new company, carrying the balances"),
            Item("Working Date", ShowWorkingDateCommand, "Ctrl+D"),
            separator,
            Item("Shut Company", NavigateToCompaniesCommand, tip: "Close this company and choose another"),
            Item("Log Out", LogoutCommand, "Ctrl+Shift+L"),
            Item("Exit", ExitApplicationCommand, "Alt+F4"),
        };

        // ---- Gateway ~ Masters (Accounting, Inventory, Statutory, Utility Masters) ----
        var mastersItems = new List<MenuNode>
        {
            Sub("Account Masters",
            [
                Item("Group", NavigateToAccountGroupsCommand),
                Item("Ledger", NavigateToLedgersCommand, "Ctrl+L"),
                Item("Voucher Type", NavigateToVoucherTypesCommand),
                Item("Cost Centre", NavigateToCostCentresCommand),
            ]),
            Sub("Inventory Masters",
            [
                Item("Stock Group", NavigateToItemGroupsCommand),
                Item("Stock Category", NavigateToStockCategoriesCommand),
                Item("Stock Item", NavigateToStockItemsCommand, "Ctrl+I"),
                Item("Units", NavigateToUnitsCommand),
                Item("BOM Master and Item Mapping", NavigateToBomMasterCommand),
                Soon("Godown"),
            ]),
            Sub("Statutory Masters",
            [
                Item("Company GST Registration", OpenGstSettingsCommand),
                Item("GST Rates", NavigateToGstRatesCommand),
                Soon("GST Classification"),
            ]),
            Sub("Utility Masters",
            [
                Sub("Sales Men",
                [
                    Item("Create Salesmen", NavigateToSalesmenCommand),
                    Item("Assign Customer / Dealers", NavigateToSalesmanAssignmentCommand),
                    Item("Set Target", NavigateToTargetSetupCommand),
                ]),
                Sub("Dispatch Manager",
                [
                    Item("Create Dispatch Manager", OpenCreateDispatchManagerCommand),
                    Item("Create Vehicle and Drivers", NavigateToVehiclesDriversCommand),
                    Item("Routes and Customers", NavigateToRoutesCommand),
                    Item("Create Load Sheet", NavigateToNewLoadSheetCommand),
                    Item("Load Sheet Register", NavigateToLoadSheetsCommand),
                    Item("Line Receipt Collection", NavigateToLineReceiptCommand),
                    Item("Line Receipt Register", NavigateToLineReceiptsCommand),
                    Item("Create Location", NavigateToDispatchLocationsCommand),
                    Item("Update GPS", NavigateToUpdateGpsCommand),
                    Item("Map Dealer Location", NavigateToDealerMapCommand),
                ]),
                Item("Customer Contact", NavigateToContactsCommand),
            ]),
            Sub("Excel Import / Export & Table Edit",
            [
                Item("Stock Category", OpenMasterSheetCommand, param: "StockCategories"),
                Item("Stock Groups", OpenMasterSheetCommand, param: "StockItemGroups"),
                Item("Stock Item", OpenMasterSheetCommand, param: "StockItems"),
                Item("Account Groups", OpenMasterSheetCommand, param: "AccountGroups"),
                Item("Ledgers", OpenMasterSheetCommand, param: "Ledgers"),
                Item("Unit Of Measures", OpenMasterSheetCommand, param: "Units"),
            ]),
        };

        // ---- Vouchers ~ Transactions ----
        // Per the catalogue: Accounting Vouchers, Inventory Vouchers, Order & Challan
        // Vouchers, Day Book, Day End & Banking, Payment Approval, Sales Orders,
        // Load Sheet, Line Collection.
        // Transactions (Gateway for entering vouchers)
        // Sales Return and Exchange are their own operations, not parked under vouchers.
        var transactionsItems = new List<MenuNode>
        {
            Item("POS Billing", NavigateToPosBillingCommand, "F2"),
            Item("Sales", OpenSalesInvoiceCommand, "Alt+S"),
            Item("Purchase", OpenPurchaseInvoiceCommand, "Ctrl+P"),
            Item("Payment", OpenPaymentVoucherCommand, "Alt+P"),
            Item("Receipt", OpenReceiptVoucherCommand, "Alt+R"),
            Item("Sales Return", NavigateToSalesReturnCommand, "Alt+Shift+S", tip: "Pick the items that came back from the bill"),
            Item("Exchange", NavigateToExchangeCommand, tip: "Old goods bought from the customer, spent on a new bill"),
            Item("Service Desk", OpenServiceDeskCommand, tip: "Repairs and warranty job cards"),
            // Cashier day-end (close the till): counts cash, records the difference, totals by payment mode (§23.11).
            Item("Cashier Shift Day End", NavigateToCashierShiftsCommand, "F7"),
            separator,
        };

        // The submenus are appended after the flat entries and the separator, so they appear below
        // the direct voucher shortcuts. Payment, Receipt, Sales and Purchase show up both here and
        // above, with the same shortcut keys.
        transactionsItems.Add(Sub("Accounting Vouchers",
        [
            Item("Contra", OpenContraVoucherCommand),
            Item("Payment", OpenPaymentVoucherCommand, "Alt+P"),
            Item("Receipt", OpenReceiptVoucherCommand, "Alt+R"),
            Item("Journal", OpenJournalVoucherCommand),
            Item("Sales", OpenSalesInvoiceCommand, "Alt+S"),
            Item("Purchase", OpenPurchaseInvoiceCommand, "Ctrl+P"),
            Item("Credit Note (manual, no bill)", OpenManualCreditNoteCommand),
            Item("Debit Note", OpenDebitNoteCommand, "Alt+Shift+P"),
            Item("Reversing Journal", OpenReversingJournalCommand),
            Item("Memorandum", OpenMemorandumCommand),
        ]));

        transactionsItems.Add(Sub("Inventory Vouchers",
        [
            Item("Physical Stock", NavigateToPhysicalStockCommand),
            Item("Stock Journal", NavigateToStockJournalCommand),
            Item("Manufacturing Journal", NavigateToManufacturingJournalCommand),
            Item("Material In", OpenMaterialInCommand),
            Item("Material Out", OpenMaterialOutCommand),
        ]));

        transactionsItems.Add(Sub("Order & Challan Vouchers",
        [
            Item("Quotation / Proforma", NavigateToQuotationsCommand),
            Item("Quick Sales Order", NavigateToQuickSalesOrderCommand,
                tip: "Party, items and quantities - rates from the party's price list"),
            Item("Sales Order", OpenSalesOrderCommand),
            Item("Delivery Note", OpenDeliveryNoteCommand),
            Item("Purchase Order", OpenPurchaseOrderCommand),
            Item("Receipt Note", OpenReceiptNoteCommand),
            Item("Rejection In", OpenRejectionInCommand),
            Item("Rejection Out", OpenRejectionOutCommand),
        ]));

        transactionsItems.Add(Sub("Day End & Banking",
        [
            // Day-end bank-count screen (cash-counting d/e) — the user keys the bank/ATM notes,
            // the system fills in the cash.
            Item("EOD Denomination", NavigateToEodDenominationCommand, "F8"),
            Item("Bank Reconciliation", NavigateToBankReconciliationCommand),
            Item("Cashier Shift Settings", OpenCashShiftSettingsCommand,
                tip: "Opening float, blind counting and day close rules"),
        ]));

        transactionsItems.Add(Sub("Payment Approval",
        [
            Item("Propose Payment", OpenProposePaymentCommand),
            Item("Approval Queue", OpenApprovalQueueCommand),
            Item("My Proposals", OpenMyProposalsCommand),
        ]));

        // This is a single item, not a submenu, and it opens the list of pending sales orders.
        transactionsItems.Add(
            Item("Sales Orders", NavigateToPendingSalesOrdersCommand, tip: "Confirmed sales orders not yet billed"));

        transactionsItems.Add(Sub("Load Sheet",
        [
            Item("New Load Sheet", NavigateToNewLoadSheetCommand),
            Item("Load Sheet Register", NavigateToLoadSheetsCommand),
        ]));

        transactionsItems.Add(Sub("Line Collection",
        [
            Item("Quick Receipt (one party)", NavigateToQuickReceiptCommand,
                tip: "Cash from one party - oldest bills settled first"),
            Item("New Line Receipt", NavigateToLineReceiptCommand),
            Item("Collections by Salesman", NavigateToCollectionsBySalesmanCommand,
                tip: "Cash collected, handed over and still with each salesman"),
            Item("Line Receipt Register", NavigateToLineReceiptsCommand),
        ]));

        // ---- Utilities ----
        // Per the catalogue: Pricelist, Re-Order, Offer and Points,
        // Barcode, Manufacture, Target Performance.
        var utilitiesItems = new List<MenuNode>
        {
            Sub("Pricelist",
            [
                Item("Create / Modify Price List", NavigateToPriceListsCommand),
                // Import from the Tally-style Excel spreadsheet — the price-list matrix
                // already reads every column and seeds a new price list from them.
                Item("Import Price List", NavigateToImportPriceListCommand),
            ]),
            Sub("Re-Order",
            [
                // Per-item reorder / minimum-stock editor, then the low-stock list.
                Item("Reorder / Minimum Stock Levels", NavigateToStockLevelsCommand),
                Item("List of Reorder Items (Low Stock)", OpenLowStockCommand),
                Item("Out of Stock", OpenOutOfStockCommand),
            ]),
            Sub("Offer and Points",
            [
                // Offers + reward-points point categories, in one screen.
                Item("Offers, Reward Points & Point Categories", NavigateToLoyaltySettingsCommand),
                Report("Calculated Points (Reward Points Report)", "reward-points"),
            ]),
            Sub("Barcode",
            [
                Item("Print Barcodes", NavigateToBarcodePrintingCommand),
                Item("Barcode Generation Settings", NavigateToBarcodeGenerationCommand),
                Item("Barcode Label Designer", NavigateToBarcodeDesignerCommand),
            ]),
            Sub("Manufacture",
            [
                Item("Daily Stock Voucher Entry", NavigateToDailyStockEntryCommand),
                Item("Daily Stock & Raw Material Overview", NavigateToDailyStockOverviewCommand),
                Item("Daily Production Matrix Entry", NavigateToDailyProductionCommand),
                Report("Daily Stock Comparison Register", "daily-stock-register"),
            ]),
            Sub("Target Performance",
            [
                // Sales-man monthly/quarterly/yearly targets and team incentives.
                Item("Target and Performance Setup", NavigateToTargetSetupCommand),
                // Dealer purchase target for a supplier + reward/gift given once it's crossed.
                Item("Supplier Tie-ups (targets & rewards)", OpenSupplierTieUpsCommand),
            ]),
        };

        // Order: _Company, _Masters, _Transactions, _Utilities, R_eports, _Settings, _About.
        // Reports (top-level menu)
        // All accounting reports - the catalogue's Report (Alt+E/F9) menu.
        // Catalogue order (Masters & Reports.pdf):
        // All Reports, Accounting Reports, Inventory Reports, Statutory Reports,
        // Exception Reports, Business Monitor.
        var reportsItems = new List<MenuNode>
        {
            Item("All Reports", NavigateToReportsCommand, "F9"),
        };

        // ---- Accounting Reports ----
        // Per the catalogue: Statements → Balance Sheet ... → Ratio Analysis;
        // Reports below Ratio Analysis: Trial Balance, Day Book, Cash Flow, Funds Flow,
        // Accounts Book (Summary: Cash/Bank Book, Ledger, Account Group Summary; Registers).
        // Dedicated screens are used where they already exist.
        reportsItems.Add(Sub("Accounting Reports",
        [
            Report("Balance Sheet", "balance-sheet"),
            Report("Profit & Loss A/c", "profit-and-loss"),
            Report("Ratio Analysis", "ratio-analysis"),
            Report("Trial Balance", "trial-balance"),
            // The voucher register, full screen — the day and its vouchers together, the whole day with date blank (catalogue F3).
            Item("Day Book", NavigateToVouchersCommand, "F3"),
            Report("Cash Flow", "cash-flow"),
            Report("Funds Flow", "funds-flow"),
            Sub("Accounts Book",
            [
                Sub("Summary",
                [
                    Report("Cash / Bank Book", "cash-bank-summary"),
                    Report("Ledger", "ledger-cash-book"),
                    Report("Account Group Summary", "account-group-summary"),
                    // The posted vouchers of one group, head per voucher — e.g. Sundry Debtors (catalogue Alt+G).
                    Report("Group Vouchers", "group-vouchers"),
                    // Each sales bill roughly what it costs vs what it sells for — Recommend/Watch (catalogue Alt+Y/Alt+W).
                    Report("Sales Study — Ledgerwise", "sales-study-ledgerwise"),
                    Report("Sales Study — Group Wise", "sales-study-groupwise"),
                    // Route-wise sales by route, staff and branch.
                    Item("Route-wise Summary", NavigateToRouteSummaryCommand),
                ]),
                Sub("Registers",
                [
                    Report("Contra Register", "contra-register"),
                    Report("Payment Register", "payment-register"),
                    Report("Receipt Register", "receipt-register"),
                    Report("Sales Register", "sales-register"),
                    Report("Purchase Register", "purchase-register"),
                    Report("Journal Register", "journal-register"),
                    Report("Debit Note Register", "debit-note-register"),
                    Report("Credit Note Register", "credit-note-register"),
                ]),
            ]),
            Sub("Statement of Accounts",
            [
                Sub("Outstandings",
                [
                    Report("Receivables", "outstanding-receivables"),
                    Report("Payables", "outstanding-payables"),
                    Report("Ledger", "outstanding-by-ledger"),
                    Report("Group", "outstanding-by-group"),
                    // The customer's own account balance per ledger — not the bills view above (catalogue Alt+V / Alt+F).
                    Report("Receivables — Ledger Balances", "receivables-ledger-balances"),
                    Report("Payables — Ledger Balances", "payables-ledger-balances"),
                    Report("Ageing Analysis", "account-group-ageing"),
                ]),
                Report("Statistics", "statistics"),
            ]),
        ]));

        // ---- Inventory Reports ----
        reportsItems.Add(Sub("Inventory Reports",
        [
            Report("Stock Summary", "stock-summary"),
            Sub("Other Branches (from HQ)",
            [
                Report("Stock at Other Branches", "network-stock"),
                Report("Short Here, Available at Other Branches", "network-stock-short"),
            ]),
            Sub("Inventory Books",
            [
                Sub("Summary",
                [
                    Report("Stock Items", "stock-summary"),
                    Soon("Godowns"),
                    Report("Stock Group Summary", "stock-group-summary"),
                    Report("Stock Category Summary", "stock-category-summary"),
                ]),
                Sub("Registers",
                [
                    Report("Stock Transfer Register", "stock-transfer-register"),
                    Report("Manufacturing Journal Register", "mfg-journal-register"),
                    Report("Physical Stock Register", "physical-stock-register"),
                ]),
            ]),
            Sub("Statement of Inventory",
            [
                // Stock Query: slide from Stock Summary onto the selected item's movement and
                // godown/batch detail (catalogue §3 Ctrl+F / Alt+Z).
                Item("Stock Query", OpenCatalogReportCommand, "Alt+Z", "stock-query"),
                Sub("Movement Analysis",
                [
                    Report("Stock Group Analysis", "stock-group-analysis"),
                    Report("Stock Category Analysis", "movement-item-category-wise"),
                    Report("Stock Item Analysis", "movement-item-wise"),
                    Report("Account Group Analysis", "group-movement"),
                    Report("Account Ledger Analysis", "ledger-movement"),
                    Soon("Transfer Analysis"),
                ]),
                Report("Ageing Analysis", "stock-ageing"),
                Report("Cost Estimation", "cost-estimation"),
                Report("Gross Profit (Item Wise)", "gross-profit-item-wise"),
                Report("Group Profitability", "group-profitability"),
            ]),
        ]));

        // ---- Statutory Reports ----
        // GST Returns (GSTR-1, GSTR-3B, Eway Bill, E-Invoice) per the catalogue.
        reportsItems.Add(Sub("Statutory Reports",
        [
            Sub("GST Reports",
            [
                Sub("GST Returns",
                [
                    Item("GSTR-1", NavigateToComplianceCommand, "Ctrl+G"),
                    Item("GSTR-3B", NavigateToComplianceCommand),
                    Item("Eway Bill", NavigateToComplianceCommand),
                    Item("E-Invoice", NavigateToComplianceCommand),
                ]),
                Sub("GST Reconciliation",
                [
                    Item("GSTR-2A Reconciliation", NavigateToComplianceCommand),
                    Item("GSTR-2B Reconciliation", NavigateToComplianceCommand),
                ]),
                Sub("Other Reports",
                [
                    Report("GST Summary", "gst-summary"),
                    Report("HSN/SAC Summary", "hsn-summary"),
                    Report("Sales - Tax Register Summary", "sales-tax-register-summary"),
                    Report("Sales - Tax Register Detailed", "sales-tax-register-detailed"),
                    // Reverse-charge (RCM) purchase vouchers — output RCM is added to the net-of-RCM GSTR-1, reported in GSTR-3B.
                    Soon("Reverse Charge Supplies"),
                ]),
            ]),
            Sub("MSME Reports",
            [
                Soon("MSME Form 1 Annexure"),
                Soon("Update Party MSME Details"),
            ]),
        ]));

        // ---- Exception Reports ----
        // Per the catalogue: Registers (Optional Vouchers,
        // Cancelled Vouchers, Post Dated Vouchers), Reports (Negative Ledgers, ...).
        reportsItems.Add(Sub("Exception Reports",
        [
            Sub("Registers",
            [
                Soon("Optional Vouchers"),
                Report("Cancelled Vouchers", "cancelled-vouchers"),
                Report("Post Dated Vouchers", "post-dated-vouchers"),
            ]),
            Sub("Reports",
            [
                Report("Negative Ledgers", "negative-ledgers"),
                Report("Negative Stock", "negative-stock"),
                Report("Overdue Receivables", "overdue-receivables"),
                Report("Overdue Payables", "overdue-payables"),
            ]),
        ]));

        // ---- Business Monitor ----
        // The first row is navigation; all other rows are generic report cards.
        reportsItems.Add(Sub("Business Monitor",
        [
            Item("Business Monitor", NavigateToBusinessMonitorCommand),
            separator,
            Report("High Moving Items List", "high-moving-items"),
            Report("High Margin Item List", "high-margin-items"),
            Report("Non Moving Item Report", "non-moving-items"),
            Report("Bad Debtor Report", "bad-debtor"),
            Report("Top Customer List", "top-customer-list"),
            Report("Top Supplier List", "top-supplier-list"),
            // Monthly supplier-tie-up progress (target, purchased, %, pace, reward).
            Report("Supplier Tie-up Progress", "supplier-tieup-progress"),
            Report("Key Material Supplier", "key-material-supplier"),
            Report("Reward Points Report", "reward-points"),
            Report("Top GP Provider Customer List", "top-gp-customers"),
            Report("Sales Order vs Dispatch", "sales-order-fulfilment"),
            // Dealer Qty-wise, item-wise and month-wise sales analysis.
            Report("Dealer Qty Sales Analysis", "dealer-qty-sales-analysis"),
            // Top-selling purchase parties this month vs this month last year, and this
            // year vs last year.
            Report("Top Customers (This Month and Year)", "top-customers-month-year"),
            // Top-selling items this month vs this month last year, with margin% and the best brand.
            Report("Top Moving Products (This Month)", "top-moving-products-month"),
            // Who owes most and for how long — debtor balances aged 0-30 ... over 90 days.
            Report("Top Receivables (Debtor Balances)", "top-receivables-debtor-balances"),
            // Sales · purchase · pending orders · receivables for every month of a year.
            Report("Monthwise Business Trend", "monthwise-business-trend"),
            // Salesmen performance: monthly/quarterly/annual sales, profit, outstanding and pending orders.
            Sub("Salesmen",
            [
                Report("Salesmen Performance", "salesmen-performance"),
                // Counter (counter-sale) salesmen with no field-sales role — sales + receivable against
                // the target.
                Report("Counter Salesmen Performance", "counter-salesmen-performance"),
                // Outstanding vs this month's pending orders per salesman.
                Report("Salesmen Receivable", "salesmen-receivable"),
                // Customers' overdue bills grouped by assigned salesman, with a count-aware final total.
                Report("Salesmen Over Due", "salesmen-overdue"),
            ]),
            Report("Cash Daybook", "cash-daybook"),
            Report("Business Flash", "business-flash"),
            Report("Loan Details", "loan-details"),
            Report("Trading PL", "trading-pl"),
            Report("Profit Fund Movement", "profit-fund-movement"),
            // Target & Performance dashboard — per‑staff vs‑target detail report.
            Report("Target & Performance Dashboard", "target-performance-dashboard"),
        ]));

        // ---- Settings ----
        var settingsItems = new List<MenuNode>
        {
            Item("General Configuration", NavigateToCompanySettingsCommand, tip: "Company profile and the features switched on"),
            // Sales rules — the 4 equation-check toggles, min/max selling price,
            // and the credit-limit-warning switch.
            Item("Sales Configuration", OpenSalesRuleSettingsCommand, tip: "Billing rules and alerts"),
            Item("Purchase Configuration", OpenPurchaseConfigurationCommand, tip: "Purchase alerts"),
            Item("Printing Configuration", OpenPrinterConfigurationCommand, tip: "Printers and paper"),
            Item("Voucher Configuration", NavigateToVoucherTypesCommand, tip: "Prefix, numbering and number reset per voucher type"),
            // Dashboard tiles and Business Monitor report defaults — where each one starts.
            Item("Dash Board Report Config", OpenReportConfigurationCommand, tip: "Dashboard tiles and Business Monitor report defaults, and the Trading PL head mapping"),
            // Who must approve big/selected payments, and above what amount.
            Item("Payment Approval Configuration", OpenPaymentApprovalSettingsCommand),
            // Bank account + UPI + logo printed on sales bills, and a UPI-pay QR on them.
            Item("Bank, UPI and Logo", OpenBankPrintSettingsCommand, tip: "Company details printed on bills"),
            Item("SMS and WhatsApp", OpenMessagingSettingsCommand),
            Item("Customer Sharing & App Controls", OpenCustomerSharingSettingsCommand, tip: "Invoice PDF link; customer app downloads and screenshots"),
            Item("Payment Gateway", OpenPaymentGatewaySettingsCommand),
            Item("Print Designer", OpenPrintDesignerCommand, tip: "Design every print"),
            Item("Report Designer", NavigateToReportDesignerCommand, tip: "Build your own reports"),
            Sub("Data Backup and Safety",
            [
                Item("Backup Configuration / Auto Backup", OpenDailyBackupSettingsCommand),
                Item("Data Secure (Cloud Backup)", NavigateToDataSecureCommand),
                Item("Data Maintenance (Recycle Bin)", NavigateToRecycleBinCommand),
                Item("Audit Log", NavigateToAuditLogsCommand),
            ]),
            Sub("Hardware and Shortcuts",
            [
                Item("Printers & Paper", OpenPrinterConfigurationCommand),
                Item("Shortcut Keys", ShowShortcutsCommand),
            ]),
            Item("User, Roles and Voucher Types", NavigateToSettingsCommand, "F12"),
            // Catalogue's T_ally Connect (Offline) grid: direction × content, crossed
            // with transport. The XML (file-based) cell is the one that works; the
            // TDL (direct) column and the Tally-side automation depend on Tally itself.
            Sub("Tally Connector",
            [
                // Import = Masters ∩ XML: Tally can post Groups, Ledgers,
                // Stock Items and Units into ElraTro Pro.
                Item("Import from Tally (XML)", NavigateToTallyCommand, "Ctrl+T"),
                Soon("Export Masters / Vouchers to Tally"),
                // Masters & Vouchers direct, Post from Tally (Host) — needs the
                // TDL companion definitions installed in Tally first.
                Soon("Auto Tally Sync Configuration"),
            ]),
            Sub("Connect",
            [
                Item("Database Connection (change database)", ChangeDatabaseConnectionCommand,
                    tip: "Owner / administrator only: signs you out, then choose the SQL Server and company database this PC uses"),
                Item("Local Server Connection (LAN)", NavigateToServerConsoleCommand),
                Item("Cloud Connection (Sync Center)", NavigateToSyncCenterCommand, "Ctrl+Y"),
                Item("Open Connect Sync Center", OpenSyncCenterAppCommand),
                Item("MarketConnect Integration", NavigateToMarketConnectCommand),
            ]),
            Item("Software Update", NavigateToAppUpdateCommand),
        };

        // ---- Help ----
        // Help — the catalogue's A_bout / What's‑New and License entries.
        var aboutItems = new List<MenuNode>
        {
            Item("License", NavigateToLicenseCommand),
            Item("What's New / Upgrade", NavigateToAppUpdateCommand),
            Item("Help and Support", NavigateToHelpSupportCommand, tip: "Raise a request with ElraTro support"),
            Item("Remote Assistance", OpenSupportAccessCommand, tip: "Let an ElraTro engineer connect to this computer"),
            Item("About Version", ShowAboutCommand),
        };

        // ---- Assemble ----
        MainMenu = new List<MenuNode>
        {
            Sub("_Company", fileItems.ToArray()), // File ~ Company
            Sub("_Masters", mastersItems.ToArray()), // Gateway ~ Masters
            Sub("_Transactions", transactionsItems.ToArray()), // Vouchers ~ Transactions
            Sub("_Utilities", utilitiesItems.ToArray()), // Utilities
            Sub("R_eports", reportsItems.ToArray()), // Reports
            Sub("_Settings", settingsItems.ToArray()), // Settings
            Sub("_About", aboutItems.ToArray()), // Help ~ About
        };

        // Role pruning runs on the fully built tree before it is shown, so every builder above can
        // list every entry without checking the user's role. TopMenu is set only after pruning,
        // which means an entry the role forbids never reaches the screen, not even for a moment.
        MainMenu = PruneForRole(MainMenu);
        // The menu just changed, so any width fit worked out for the old menu no longer applies.
        // Setting the value to int.MaxValue makes the fitting start again from the widest layout.
        // Without this reset, a role change could leave the new menu squeezed to a size that was
        // chosen for different entries.
        _menuFit = int.MaxValue;     // a new menu - start from the widest layout again
        // TopMenu is what the window binds to, so it is assigned last, once MainMenu holds the
        // pruned tree.
        TopMenu = MainMenu;
    }

    // Open the Administration screen on a given tab (Users / Roles / Voucher Types /
    // Backup & Restore).
    private void OpenAdministration(int tab)
    {
        NavigateToAdministration();
        // The tab is set only if navigation actually left an AdministrationViewModel as the
        // current content. Otherwise the tab value is ignored.
        if (CurrentContent is AdministrationViewModel admin)
            admin.SelectedTab = tab;
    }

    // Open the consolidated Data & Tools hub on a given tab.
    private void OpenDataTools(int tab)
    {
        NavigateToDataTools();
        // The tab is opened only when the Data & Tools view model ends up as the current content.
        if (CurrentContent is CompanyDataToolsViewModel tools)
            tools.OpenTab(tab);
    }

    // ---------- Sales Return / Exchange -------------------------------------------------------
    // Both screens refund (or recover) on the ORIGINAL bill, so they need somewhere to go
    // when a chosen line has to be refunded too rather than swapped or dropped.

    [RelayCommand]
    public void NavigateToSalesReturn()
    {
        // The event handlers are attached before LoadCommand starts, so nothing the load raises
        // can be missed.
        var vm = OpenScreen<SalesReturnViewModel>("/vouchers/sales-return");
        // The id is forwarded to the voucher editor, so the original bill can be opened from the
        // return screen.
        vm.RequestOpenVoucher += id => NavigateToEditVoucher(id);
        // When a returned line has to be refunded rather than swapped or dropped, the user is sent
        // to a manual credit note instead.
        vm.RequestManualCreditNote += OpenManualCreditNote;
        vm.LoadCommand.Execute(null);
    }

    [RelayCommand]
    public void NavigateToExchange()
    {
        // Exchange attaches only the open-voucher handler. It has no manual credit note path,
        // unlike Sales Return.
        var vm = OpenScreen<ExchangeViewModel>("/vouchers/exchange");
        vm.RequestOpenVoucher += id => NavigateToEditVoucher(id);
        vm.LoadCommand.Execute(null);
    }

    /// <summary>Push the current screen and open a new one of this type.</summary>
    private T OpenScreen<T>(string route) where T : ViewModelBase
    {
        // History is pushed before CurrentRoute and CurrentContent change, so that back navigation
        // returns to the screen that was showing before.
        PushCurrentToHistory();
        CurrentRoute = route;
        // A view model is resolved from the container each time, so whether a screen starts fresh
        // or is shared depends on how T is registered. GetRequiredService throws if T is not
        // registered, and that happens after history has already been pushed and the route already
        // changed.
        var vm = _serviceProvider.GetRequiredService<T>();
        CurrentContent = vm;
        return vm;
    }

    // Navigation commands
    [RelayCommand]
    public void NavigateToVehiclesDrivers()
    {
        var vm = OpenScreen<VehiclesDriversViewModel>("/vehicles-drivers");
        vm.LoadCommand.Execute(null);
    }

    [RelayCommand]
    public async Task NavigateToImportPriceListAsync()
    {
        // Price list is a matrix (Tally-style), seeded from the Excel import — not a bill-style voucher.
        PushCurrentToHistory();
        // This method pushes history, sets the route and resolves the view model itself instead of
        // calling OpenScreen. That lets it attach RequestClose before the view model becomes the
        // current content.
        CurrentRoute = "/inventory/pricelists";
        var vm = _serviceProvider.GetRequiredService<PriceListMatrixViewModel>();
        // The close request is wired before the content is set, so closing the matrix always
        // returns to the screen that was pushed.
        vm.RequestClose += NavigateBack;
        CurrentContent = vm;
        // The matrix is initialised before the import is started, so the import dialog works
        // against a loaded matrix.
        await vm.InitializeAsync();
        // Open the full-screen Excel-import dialog — the seeded items/rates/slabs come from the spreadsheet.
        await vm.ImportMatrixAsync();
    }

    [RelayCommand]
    public void NavigateToStockLevels()
    {
        var vm = OpenScreen<StockLevelsViewModel>("/stock-levels");
        vm.LoadCommand.Execute(null);
    }

    [RelayCommand]
    public void NavigateToUpdateGps()
    {
        var vm = OpenScreen<DealerLocationsViewModel>("/dispatch/update-gps");
        // MissingOnly narrows this shared screen to parties that have no GPS position. It is set
        // before Load so the first query already uses the filter.
        vm.MissingOnly = true;
        vm.LoadCommand.Execute(null);
    }

    [RelayCommand]
    public void NavigateToDispatchLocations()
    {
        var vm = OpenScreen<DealerLocationsViewModel>("/dispatch/locations");
        // Tab index 1 is the Locations tab. This is the same DealerLocationsViewModel type that
        // Update GPS and the dealer map use, so each route is told apart only by the settings made
        // here.
        vm.SelectedTab = 1; // Locations
        vm.LoadCommand.Execute(null);
    }

    [RelayCommand]
    public async Task NavigateToDealerMapAsync()
    {
        var vm = OpenScreen<DealerLocationsViewModel>("/dispatch/dealer-map");
        // The load is awaited here, unlike most screens, because the ErrorMessage check below
        // needs the load to have finished.
        await vm.LoadAsync();
        // Only open the browser once the sheet actually has mappable parties — a
        // blank map on a fresh company isn't helpful.
        if (vm.ErrorMessage == null)
            await vm.ShowMapAsync();
    }

    [RelayCommand]
    public void NavigateToRoutes()
    {
        var vm = OpenScreen<RoutesViewModel>("/routes");
        vm.RequestNewLoadSheet += routeId => OpenLoadSheet(null, routeId);
        vm.LoadCommand.Execute(null);
    }

    [RelayCommand]
    public void NavigateToRouteSummary()
    {
        // The Route & Customers screen, opened straight onto its Outstanding tab — the
        // per-route day-end status sheet (catalogue: Accounts Book -> Route-wise Summary).
        var vm = OpenScreen<RoutesViewModel>("/reports/route-summary");
        vm.RequestNewLoadSheet += routeId => OpenLoadSheet(null, routeId);
        vm.LoadCommand.Execute(null);
        // The tab is set after LoadCommand is started rather than before, so the screen opens on
        // its Outstanding tab at index 1 and not the default tab. The order matters if Load resets
        // the selected tab.
        vm.SelectedTab = 1;
    }

    [RelayCommand]
    public void NavigateToNewLoadSheet() => OpenLoadSheet(null, null);

    [RelayCommand]
    public void NavigateToLoadSheets()
    {
        var vm = OpenScreen<LoadSheetRegisterViewModel>("/load-sheets");
        vm.RequestOpenSheet += id => OpenLoadSheet(id, null);
        vm.LoadCommand.Execute(null);
    }

    /// <summary>The shared entry of a load sheet screen. Pass a sheet id to open a
    /// saved one, a route to start a sheet for it, or nothing for a blank one.</summary>
    private void OpenLoadSheet(Guid? sheetId, Guid? routeId)
    {
        // A saved sheet gets its own route with the id in it, for example "/load-sheets/{id}". A
        // route-only start and a blank start both use "/load-sheets/new", and routeId is passed
        // only to InitializeAsync.
        var route = sheetId is { } id ? $"/load-sheets/{id}" : "/load-sheets/new";
        var vm = OpenScreen<LoadSheetViewModel>(route);
        vm.RequestLineReceipt += loadSheetId => OpenLineReceipt(null, loadSheetId);
        // The returned task is not awaited, so this method returns before the sheet has finished
        // loading. The vm is already the current content by then, so the screen shows and fills in
        // as the load completes.
        vm.InitializeAsync(sheetId, routeId);
    }

    [RelayCommand]
    public void NavigateToLineReceipt() => OpenLineReceipt(null, null);

    [RelayCommand]
    public void NavigateToLineReceipts()
    {
        var vm = OpenScreen<LineReceiptRegisterViewModel>("/line-receipts");
        vm.RequestNew += () => OpenLineReceipt(null, null);
        vm.LoadCommand.Execute(null);
    }

    // Quick sales order: party + items + qty, no GST/discount/pricelist screens —
    // the order price comes from the party's assigned price list.
    [RelayCommand]
    public void NavigateToQuickSalesOrder()
    {
        var vm = OpenScreen<QuickSalesOrderViewModel>("/quick-sales-order");
        vm.LoadCommand.Execute(null);
    }

    // "Who has our cash, and did they hand it over?" — the control screen paired with
    // per-salesman collection targets.
    [RelayCommand]
    public void NavigateToCollectionsBySalesman()
    {
        var vm = OpenScreen<CollectionsBySalesmanViewModel>("/collections/by-salesman");
        vm.LoadCommand.Execute(null);
    }

    // Settle one party's open bills, oldest first, until the cash is used up.
    [RelayCommand]
    public void NavigateToQuickReceipt() => OpenLineReceipt(null, null, quickReceipt: true);

    /// <summary>Open a line receipt screen — the full one, or Quick Receipt (one party,
    /// oldest bills first) for the dealer settling up at the counter.</summary>
    private void OpenLineReceipt(Guid? routeId, Guid? loadSheetId, bool quickReceipt = false)
    {
        // Quick Receipt takes precedence over a load sheet when choosing the route. A load sheet
        // id appears in the query string only on the full screen. For example, an id of g gives
        // "/line-receipts/new?loadSheetId=g".
        var route = quickReceipt
            ? "/quick-receipt"
            : loadSheetId is { } ls ? $"/line-receipts/new?loadSheetId={ls}" : "/line-receipts/new";
        var vm = OpenScreen<LineReceiptViewModel>(route);
        vm.RequestRegister += () => NavigateToLineReceipts();
        // This task is not awaited either, so the screen is shown first and its load finishes
        // afterwards. The quickReceipt flag is passed here as well as being used in the route, so
        // the view model can switch into one-party mode.
        vm.InitializeAsync(routeId, loadSheetId, quickReceipt);
    }

    // Bank statement reconciliation — match recent bank-ledger vouchers to statement lines.
    [RelayCommand]
    public void NavigateToBankReconciliation()
    {
        var vm = OpenScreen<BankReconciliationViewModel>("/bank-reconciliation");
        vm.LoadCommand.Execute(null);
    }

    // Barcode generation settings — auto-generate, EAN-13 prefix + next number,
    // optional save-to-item-master.
    [RelayCommand]
    public void NavigateToBarcodeGeneration()
    {
        var vm = OpenScreen<BarcodeGenerationViewModel>("/barcode-generation");
        vm.LoadCommand.Execute(null);
    }

    // Data Secure Vault — cloud backup with licence-derived daily/monthly retention.
    [RelayCommand]
    public void NavigateToDataSecure()
    {
        var vm = OpenScreen<DataSecureViewModel>("/data-secure");
        vm.LoadCommand.Execute(null);
    }
}
