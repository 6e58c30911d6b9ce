/*
 * Builds the main window's toolbar and command handlers and filters menus by the signed-in user's
 * voucher rights. Each toolbar or menu entry carries a generated command, and MayUse looks that
 * command up in a lazily built command-to-voucher-category map. Entries whose category the user
 * may not enter are dropped. PruneForRole applies the same test recursively to the menu tree, then
 * tidies separators. RefreshMenusForUser rebuilds the menu and quick actions and raises change
 * notifications so bindings pick up the result for the current user.
 */
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace ElraTro.Desktop.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    private void BuildToolbar()
    {
        // The full list is built first and then filtered through MayUse, so a user without rights
        // to a mapped category never sees that button. Dashboard, Reports, Cash Daybook and
        // Business Flash have no entry in VoucherCommands, so they are always kept.
        ToolbarActions = new List<ToolbarAction>
        {
            new("Dashboard", "F11", "M3,3H10V12H3Z M14,3H21V8H14Z M14,12H21V21H14Z M3,16H10V21H3Z", NavigateToDashboardCommand),
            new("POS Billing", "F2", "M4,5V19 M7,5V19 M10,5V19 M14,5V19 M17,5V19 M20,5V19", NavigateToPosBillingCommand, true),
            new("Sales Invoice", "Alt+S", "M6,3H18V21L15,19L12,21L9,19L6,21Z M9,8H15 M9,12H15 M9,16H12", OpenSalesInvoiceCommand),
            new("Purchase", "Ctrl+P", "M2,6H14V16H2Z M14,10H18L21,13V16H14 M6,16.5A2,2 0 1 1 6,20.5A2,2 0 1 1 6,16.5 M17,16.5A2,2 0 1 1 17,20.5A2,2 0 1 1 17,16.5", OpenPurchaseInvoiceCommand),
            new("Payment", "Alt+P", "M3,6H21V18H3Z M3,10H21 M15,14.5H18 M12,2L12,6", OpenPaymentVoucherCommand),
            new("Receipt", "Alt+R", "M3,6H21V18H3Z M3,10H21 M15,14.5H18 M12,22L12,18", OpenReceiptVoucherCommand),
            new("Cash Daybook", "", "M12,6.5C10,5 7,4.5 3,5V19C7,18.5 10,19 12,20.5C14,19 17,18.5 21,19V5C17,4.5 14,5 12,6.5Z M12,6.5V20.5", OpenCashDaybookCommand),
            new("Reports", "F9", "M4,20H20 M7,16V11 M12,16V6 M17,16V9", NavigateToReportsCommand),
            new("Business Flash", "", "M13,2L4,14H11L10,22L20,10H13Z", OpenBusinessFlashCommand),
        }.Where(a => MayUse(a.Command)).ToList();
    }

    /// <summary>
    /// Each [RelayCommand] method gets a generated property named after it plus "Command", such as
    /// OpenCashDaybookCommand. The toolbar list and the role map refer to these properties.
    /// </summary>
    [RelayCommand]
    public void OpenCashDaybook() => OpenCatalogReport("cash-daybook");

    [RelayCommand]
    public void OpenBusinessFlash() => OpenCatalogReport("business-flash");

    [RelayCommand]
    public void OpenYearEndProcess() => OpenDataTools(3); // Data Management → Year End Process

    /// <summary>
    /// This command and the other voucher-category openers below are also listed in
    /// VoucherCommands, so role filtering hides them when the user lacks that category.
    /// </summary>
    [RelayCommand]
    public void OpenReversingJournal() => NavigateToVoucherCategory(BranoRel.Domain.Enums.VoucherCategory.ReversingJournal);

    [RelayCommand]
    public void OpenMemorandum() => NavigateToVoucherCategory(BranoRel.Domain.Enums.VoucherCategory.Memorandum);

    [RelayCommand]
    public void OpenMaterialIn() => NavigateToVoucherCategory(BranoRel.Domain.Enums.VoucherCategory.MaterialIn);

    [RelayCommand]
    public void OpenMaterialOut() => NavigateToVoucherCategory(BranoRel.Domain.Enums.VoucherCategory.MaterialOut);

    [RelayCommand]
    public void OpenRejectionIn() => NavigateToVoucherCategory(BranoRel.Domain.Enums.VoucherCategory.RejectionIn);

    [RelayCommand]
    public void OpenRejectionOut() => NavigateToVoucherCategory(BranoRel.Domain.Enums.VoucherCategory.RejectionOut);

    [RelayCommand]
    public void OpenRoles() => OpenAdministration(0); // Control Centre ▸ User Management ▸ Roles

    [RelayCommand]
    public void OpenUsers() => OpenAdministration(1); // Control Centre ▸ User Management ▸ Users

    [RelayCommand]
    public void OpenCreateDispatchManager()
    {
        // History is pushed before the route and content change, so going back returns to the
        // screen that was showing before this one.
        PushCurrentToHistory();
        CurrentRoute = "/administration/users";
        // SelectedTab and PendingNewUserRole are set before LoadDataCommand runs, so the load sees
        // the Users tab and the preset role. The view model becomes CurrentContent only after
        // that.
        var vm = _serviceProvider.GetRequiredService<AdministrationViewModel>();
        vm.SelectedTab = 1;                       // Users
        vm.PendingNewUserRole = "Dispatch Manager"; // Create Manager pre-picks that role in the form
        vm.LoadDataCommand.Execute(null);
        CurrentContent = vm;
    }

    [RelayCommand]
    public void OpenSupportAccess() => OpenAdministration(2); // Control Centre ▸ User Management ▸ Support Access

    [RelayCommand]
    public void OpenMyProfile() => OpenAdministration(3);     // Control Centre ▸ User Management ▸ My Profile

    [RelayCommand]
    public void OpenRestoreCompany() => OpenDataTools(0);     // Control Centre ▸ Data Management ▸ Restore Company

    [RelayCommand]
    public void OpenDailyBackupSettings() => OpenDataTools(1); // Control Centre ▸ Data Management ▸ Daily Backup Settings

    [RelayCommand]
    public void OpenProposePayment() => OpenPaymentApprovals(0);      // Control Centre ▸ Approvals ▸ Propose Payment

    [RelayCommand]
    public void OpenApprovalQueue() => OpenPaymentApprovals(1);       // Control Centre ▸ Approvals ▸ Approvals

    [RelayCommand]
    public void OpenMyProposals() => OpenPaymentApprovals(2);         // Control Centre ▸ Approvals ▸ My Proposals

    [RelayCommand]
    public void OpenPaymentApprovalSettings() => OpenPaymentApprovals(3); // Control Centre ▸ Approvals ▸ Payment Approval Settings

    // Control Centre ▸ Customisation — the report-setup screens.
    [RelayCommand]
    public void OpenReportConfiguration() => OpenReportConfigurationTab(0); // Report Configuration

    [RelayCommand]
    public void OpenGpPlConfig() => OpenReportConfigurationTab(1);          // Gross/P&L Configuration

    /// <summary>
    /// If nothing is subscribed to Notify, the call does nothing. A null feature falls back to the
    /// default title text.
    /// </summary>
    [RelayCommand]
    public void ShowWebOnly(string? feature)
        => Notify?.Invoke(feature ?? "Not on desktop yet",
            "This is in the ElraTro web app but not in the desktop app yet. Use the web app for it for now; your data is the same.",
            false, null);

    /// <summary>
    /// The toolbar/menu command → voucher-category map the role filter uses.
    /// </summary>
    private Dictionary<System.Windows.Input.ICommand, BranoRel.Domain.Enums.VoucherCategory> VoucherCommands() => new()
    {
        [NavigateToPosBillingCommand] = BranoRel.Domain.Enums.VoucherCategory.PosInvoice,
        [OpenSalesInvoiceCommand] = BranoRel.Domain.Enums.VoucherCategory.Sales,
        [NavigateToExchangeCommand] = BranoRel.Domain.Enums.VoucherCategory.Purchase,
        [OpenPurchaseInvoiceCommand] = BranoRel.Domain.Enums.VoucherCategory.Purchase,
        [OpenPaymentVoucherCommand] = BranoRel.Domain.Enums.VoucherCategory.Payment,
        [OpenReceiptVoucherCommand] = BranoRel.Domain.Enums.VoucherCategory.Receipt,
        [NavigateToLineReceiptCommand] = BranoRel.Domain.Enums.VoucherCategory.Receipt,
        [NavigateToQuickReceiptCommand] = BranoRel.Domain.Enums.VoucherCategory.Receipt,
        [NavigateToQuickSalesOrderCommand] = BranoRel.Domain.Enums.VoucherCategory.SalesOrder,
        [NavigateToSalesReturnCommand] = BranoRel.Domain.Enums.VoucherCategory.CreditNote,
        [OpenCreditNoteCommand] = BranoRel.Domain.Enums.VoucherCategory.CreditNote,
        [OpenManualCreditNoteCommand] = BranoRel.Domain.Enums.VoucherCategory.CreditNote,
        [OpenDebitNoteCommand] = BranoRel.Domain.Enums.VoucherCategory.DebitNote,
        [OpenContraVoucherCommand] = BranoRel.Domain.Enums.VoucherCategory.Contra,
        [OpenJournalVoucherCommand] = BranoRel.Domain.Enums.VoucherCategory.Journal,
        [OpenReversingJournalCommand] = BranoRel.Domain.Enums.VoucherCategory.ReversingJournal,
        [OpenMemorandumCommand] = BranoRel.Domain.Enums.VoucherCategory.Memorandum,
        [NavigateToPhysicalStockCommand] = BranoRel.Domain.Enums.VoucherCategory.PhysicalStock,
        [NavigateToStockJournalCommand] = BranoRel.Domain.Enums.VoucherCategory.StockJournal,
        [NavigateToManufacturingJournalCommand] = BranoRel.Domain.Enums.VoucherCategory.ManufacturingJournal,
        [OpenMaterialInCommand] = BranoRel.Domain.Enums.VoucherCategory.MaterialIn,
        [OpenMaterialOutCommand] = BranoRel.Domain.Enums.VoucherCategory.MaterialOut,
        [NavigateToQuotationsCommand] = BranoRel.Domain.Enums.VoucherCategory.Quotation,
        [OpenSalesOrderCommand] = BranoRel.Domain.Enums.VoucherCategory.SalesOrder,
        [OpenDeliveryNoteCommand] = BranoRel.Domain.Enums.VoucherCategory.DeliveryNote,
        [OpenPurchaseOrderCommand] = BranoRel.Domain.Enums.VoucherCategory.PurchaseOrder,
        [OpenReceiptNoteCommand] = BranoRel.Domain.Enums.VoucherCategory.ReceiptNote,
        [OpenRejectionInCommand] = BranoRel.Domain.Enums.VoucherCategory.RejectionIn,
        [OpenRejectionOutCommand] = BranoRel.Domain.Enums.VoucherCategory.RejectionOut,
    };

    /// <summary>A menu/toolbar entry narrows against the signed-in user's rights; commands
    /// without a voucher category are always kept.</summary>
    private bool MayUse(System.Windows.Input.ICommand? command)
    {
        // The map is built on first use and cached in _voucherCommands. Later calls reuse the same
        // dictionary, keyed by the command instances that existed when it was built.
        if (_voucherCommands is null) _voucherCommands = VoucherCommands();
        // A null command, or one missing from the map, is allowed. Otherwise the category name is
        // checked, for example OpenSalesInvoiceCommand gives Sales, which is passed as "Sales" to
        // UserRights.MayEnter. Several commands share a category: NavigateToExchangeCommand and
        // OpenPurchaseInvoiceCommand both resolve to Purchase.
        return command is null || !_voucherCommands.TryGetValue(command, out var category)
            || UserRights.MayEnter(_settings, category.ToString());
    }

    /// <summary>The menu tree with disallowed leaves dropped, emptied submenus removed, and
    /// collapsed separator runs healed.</summary>
    private IReadOnlyList<MenuNode> PruneForRole(IReadOnlyList<MenuNode> nodes)
    {
        // First pass: a node with at least one child is treated as a submenu and pruned
        // recursively. A node with null or empty Items is a leaf that MayUse decides on. A
        // separator leaf usually has no command, so it is kept here and tidied in the second pass.
        var kept = new List<MenuNode>();
        foreach (var node in nodes)
        {
            if (node.Items is { Count: > 0 } items)
            {
                // A submenu is dropped when its pruned children are all separators. All returns
                // true on an empty list, so a submenu with no surviving children is dropped too. A
                // kept submenu is copied with its own properties and the pruned Items, leaving the
                // input node unchanged.
                var pruned = PruneForRole(items);
                if (!pruned.All(c => c.Header == "-"))
                    kept.Add(new MenuNode(node.Header) { Command = node.Command, Parameter = node.Parameter,
                        Gesture = node.Gesture, IsEnabled = node.IsEnabled, Tip = node.Tip, Items = pruned });
            }
            else if (MayUse(node.Command)) kept.Add(node);
        }
        // Second pass: a separator is skipped when it would open the list or follow another
        // separator.
        var healed = new List<MenuNode>();
        foreach (var item in kept)
        {
            // Example: kept [A, -, -, B, -] becomes [A, -, B, -] after this loop, and trimming the
            // trailing separator gives [A, -, B].
            if (item.Header == "-" && (healed.Count == 0 || healed[^1].Header == "-"))
                continue;
            healed.Add(item);
        }
        while (healed.Count > 0 && healed[^1].Header == "-") healed.RemoveAt(healed.Count - 1);
        // The result never starts or ends with a separator and has no two in a row. An input whose
        // entries are all pruned gives an empty list.
        return healed;
    }

    private void RefreshMenusForUser()
    {
        // BuildMainMenu runs first so the rebuilt menu reflects the current user's rights through
        // MayUse.
        BuildMainMenu();
        OnPropertyChanged(nameof(MainMenu));
        // ToolbarActions is not rebuilt here. Only its change notification is raised so bindings
        // read the property again.
        OnPropertyChanged(nameof(ToolbarActions));
        // Quick actions on the home view are rebuilt separately from the menu.
        Home.QuickActions = BuildQuickActions();
    }
}
