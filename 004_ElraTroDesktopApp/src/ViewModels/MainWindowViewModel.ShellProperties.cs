/*
 * Holds the shell's observable state: the screen on show, the overlay flags, the toolbar and
 * branch-hold state, and the names used for the letterhead. When CurrentContent changes away from
 * a screen with unsaved work, the changing hook lets the assignment finish. It then posts a step
 * to the UI thread that puts back the old screen, route and back stack, and asks whether to
 * discard. Only a discard re-applies the move. The changed hook records the route of each new
 * screen, marks screens that were pushed as returnable and sets the page title. The two hooks
 * share _leaving, _navigationHistory, _navigatingBack, _pushPending and _routeOfContent.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using ElraTro.Desktop.Client.Services;
using BranoRel.Shared;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// The application shell: navigation, the page header, the discard question and the overlays.
/// </summary>
public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>The screen shown in the shell's content area.</summary>
    [ObservableProperty]
    private ViewModelBase? _currentContent;

    /// <summary>False while the licence, login or setup screen has the window to itself.</summary>
    [ObservableProperty]
    private bool _isShellVisible;

    /// <summary>
    /// Changing this or CurrentUserName starts a letterhead refresh.
    /// </summary>
    [ObservableProperty]
    private string _activeCompanyName = string.Empty;

    [ObservableProperty]
    private string _currentUserName = string.Empty;

    /// <summary>
    /// This flag and the five after it each re-raise IsOverlayOpen when they change.
    /// </summary>
    [ObservableProperty]
    private bool _isShortcutsOpen;

    [ObservableProperty]
    private bool _isAboutOpen;

    [ObservableProperty]
    private bool _isWorkingDateOpen;

    [ObservableProperty]
    private bool _isExitOpen;

    [ObservableProperty]
    private bool _isDiscardConfirmOpen;

    [ObservableProperty]
    private string _discardConfirmText;

    [ObservableProperty]
    private bool _isChangeDatabaseWarningOpen;

    [ObservableProperty]
    private string _changeDatabaseWarningText;

    [ObservableProperty]
    private string _changeDatabaseCurrentText;

    [ObservableProperty]
    private IReadOnlyList<MenuNode> _topMenu;

    /// <summary>
    /// Every change is written to settings under "ToolbarExpanded".
    /// </summary>
    [ObservableProperty]
    private bool _isToolbarExpanded;

    [ObservableProperty]
    private int _staffUnreadCount;

    /// <summary>
    /// Both this flag and BranchHoldDismissed feed ShowBranchHold.
    /// </summary>
    [ObservableProperty]
    private bool _isBranchOnHold;

    [ObservableProperty]
    private string? _branchHoldMessage;

    [ObservableProperty]
    private string? _branchHoldSince;

    [ObservableProperty]
    private bool _branchHoldDismissed;

    /// <summary>
    /// Leaving a screen with unsaved work: the move is put back and the user is asked first. Discarding then
    /// completes the move. The outgoing screen stays on the back stack when it asks to return after a discard.
    /// </summary>
    partial void OnCurrentContentChanging(ViewModelBase? oldValue, ViewModelBase? newValue)
    {
        // Leaving the setup wizard during a database switch for any real screen other than Login
        // abandons the switch. This runs before the unsaved check, so it happens even when no
        // question is asked.
        if (ReferenceEquals(oldValue, SetupWizard) && _databaseSwitch != null && newValue is not null
            && !ReferenceEquals(newValue, SetupWizard) && !ReferenceEquals(newValue, Login))
        {
            AbandonInAppDatabaseChange();
        }

        // Nothing to intercept when the shell is itself reverting or completing a move (_leaving),
        // when the target is the same screen or null, or when the outgoing screen reports no
        // unsaved changes.
        if (_leaving || ReferenceEquals(oldValue, newValue) || newValue is null
            || oldValue is not IUnsavedChanges { HasUnsavedChanges: true } unsaved)
        {
            return;
        }

        // Moves to Login or the setup wizard go through without asking, and the unsaved work is
        // left untouched.
        if (ReferenceEquals(newValue, Login) || ReferenceEquals(newValue, SetupWizard))
        {
            return;
        }

        // The route, the stack top and the back flag are captured now, because they may have moved
        // on by the time the posted step runs.
        var oldScreen = oldValue;
        var oldRoute = _routeOfContent;
        var newRoute = CurrentRoute;
        // pushedOld means forward navigation already pushed the old screen; poppedNew means a back
        // move already popped the target off the stack.
        var pushedOld = _navigationHistory.Count > 0 && ReferenceEquals(_navigationHistory.Peek().Item1, oldScreen);
        var poppedNew = _navigatingBack;

        // The setter is still mid-change, so the revert is posted to run after it completes rather
        // than reassigning inside this hook.
        Dispatcher.UIThread.Post(() =>
        {
            // A later move supersedes this one.
            if (!ReferenceEquals(CurrentContent, newValue))
            {
                return;
            }

            // The move's effect on the stack is undone so that it matches the old screen showing
            // again.
            if (pushedOld)
            {
                _navigationHistory.Pop();
            }
            else if (poppedNew)
            {
                _navigationHistory.Push((newValue, newRoute));
            }

            // _leaving makes the nested assignment skip the unsaved check. The finally block
            // resets it even if a change handler throws.
            _leaving = true;
            try
            {
                // The route is set before the content so that OnCurrentContentChanged stores the
                // old route back in _routeOfContent.
                CurrentRoute = oldRoute;
                CurrentContent = oldScreen;
            }
            finally
            {
                _leaving = false;
            }

            // This callback runs only on a discard. If the user keeps editing, the old screen and
            // the restored stack stay as they are.
            AskDiscard(UnsavedText(oldScreen), () =>
            {
                unsaved.DiscardChanges();
                _leaving = true;
                try
                {
                    // The old screen is pushed again only when it asks to be returned to after a
                    // discard. Otherwise, for a back move, the target is popped again, but only if
                    // it is still on top.
                    if (pushedOld && unsaved.ReturnAfterDiscard)
                    {
                        _navigationHistory.Push((oldScreen, oldRoute));
                    }
                    else if (poppedNew && _navigationHistory.Count > 0
                             && ReferenceEquals(_navigationHistory.Peek().Item1, newValue))
                    {
                        _navigationHistory.Pop();
                    }

                    // Route first, for the same reason as in the revert.
                    CurrentRoute = newRoute;
                    CurrentContent = newValue;
                }
                finally
                {
                    _leaving = false;
                }
            });
        });
    }

    /// <summary>The page header follows whatever is currently showing.</summary>
    partial void OnCurrentContentChanged(ViewModelBase? value)
    {
        // The banner's visibility depends on which screen is showing, so it is re-raised on every
        // change.
        OnPropertyChanged(nameof(ShowHqMastersBanner));

        if (value is LoginViewModel login)
        {
            login.IsOpening = false;
        }

        // Pairs the route with the screen just shown. The changing hook restores this route when
        // it puts the screen back.
        _routeOfContent = CurrentRoute;
        GuardLicensedNavigation(value);

        // _pushPending applies only to the very next content change. It is cleared even when the
        // new value is null, in which case nothing is marked.
        if (_pushPending && value is not null)
        {
            _returnable.AddOrUpdate(value, true);
        }

        _pushPending = false;

        if (value is VoucherEntryViewModel voucher)
        {
            // With history, Esc goes back; with an empty stack it goes home. For example, a
            // voucher opened straight from the menu after a stack was emptied shows "← Home
            // (Esc)".
            voucher.CloseButtonText = _navigationHistory.Count > 0 ? "← Back (Esc)" : "← Home (Esc)";
        }

        // Most screen types map to a fixed title, and a few supply their own Title. A type not
        // listed keeps the previous title, and so does null.
        ScreenTitle = value switch
        {
            LoginViewModel => "Sign In",
            SetupWizardViewModel => "Setup Wizard",
            OnboardingWizardViewModel => "Set up your company",
            AccessRecoveryViewModel => "Recover access",
            HomeWelcomeViewModel => "Home",
            DashboardHomeViewModel => "Dashboard",
            CompanySettingsViewModel => "Company Settings",
            CompanyDataToolsViewModel => "Data, Backup & Year End",
            DataSecureViewModel => "Data Secure (Cloud Backup)",
            PosBillingViewModel => "POS Billing",
            CashierShiftsViewModel => "Cashier Shifts",
            EodDenominationViewModel => "EOD Cash Close",
            DayBookViewModel => "Day Book",
            VoucherEntryViewModel => "Voucher Entry",
            VoucherPrintViewModel => "Voucher Print",
            PendingSalesOrdersViewModel => "Pending Sales Orders",
            AccountMasterHubViewModel => "Accounts Masters",
            LedgersViewModel => "Ledgers",
            AccountGroupsViewModel => "Account Groups",
            CostCentresViewModel => "Cost Centres",
            SalesmenViewModel => "Salesmen",
            SalesmanAssignmentViewModel => "Salesman Assignment",
            MasterSheetViewModel => "Masters - Excel & Table Edit",
            PhysicalStockViewModel => "Physical Stock",
            PrintDesignerViewModel => "Print Designer",
            BarcodeDesignerViewModel => "Barcode Label Designer",
            PrinterConfigurationViewModel => "Printer Configuration",
            PaymentApprovalsViewModel => "Payment Approvals",
            ContactsViewModel => "Contacts",
            InventoryMasterHubViewModel => "Inventory Masters",
            StockItemsViewModel => "Stock Items",
            UnitsViewModel => "Units of Measure",
            GstRatesViewModel => "GST Rates",
            BomMasterViewModel => "Bill of Materials",
            BarcodePrintingViewModel => "Barcode Labels",
            BarcodeProfilesViewModel bp => bp.Title,
            PrintLayoutDesignerViewModel pd => pd.Title,
            ReportDesignerViewModel => "Report Designer",
            LoyaltySettingsViewModel => "Reward Points & Offers",
            DailyStockViewModel => "Daily Stock",
            DailyProductionViewModel => "Daily Production",
            TargetSetupViewModel => "Monthly Targets",
            TargetDashboardViewModel => "Target & Performance",
            MarketConnectViewModel => "MarketConnect",
            PriceListMatrixViewModel => "Price Lists",
            ReportsHubViewModel => "Reports",
            FinancialStatementViewModel => "Financial Statement",
            TradingPlViewModel => "Trading PL",
            LedgerStatementViewModel => "Ledger Statement",
            VoucherRegisterViewModel => "Voucher Register",
            OutstandingBillsViewModel => "Outstanding Bills",
            BusinessMonitorViewModel => "Business Monitor",
            StockQueryViewModel => "Stock Query",
            StockMovementReportViewModel => "Stock Movement",
            ComplianceHubViewModel => "GST & Compliance",
            TallyImportViewModel => "Tally Integration",
            ServerConsoleViewModel => "LAN Server",
            SyncCenterViewModel => "Cloud Sync",
            AdministrationViewModel => "Users & Settings",
            VoucherTypesViewModel => "Voucher Types",
            RecycleBinViewModel => "Recycle Bin",
            AuditLogsViewModel => "Audit Log",
            AppUpdateViewModel => "Updates",
            LicenseViewModel => "License",
            HelpSupportViewModel => "Help & Support",
            CompanySwitcherViewModel => "Companies",
            VehiclesDriversViewModel => "Vehicles & Drivers",
            DealerLocationsViewModel => "Dealer Locations",
            StockLevelsViewModel => "Reorder / Minimum Stock Levels",
            RoutesViewModel => "Routes",
            LoadSheetViewModel ls => ls.Title,
            LoadSheetRegisterViewModel => "Load Sheets",
            LineReceiptViewModel => "Line Receipt",
            LineReceiptRegisterViewModel => "Line Receipts",
            CollectionsBySalesmanViewModel => "Collections by Salesman",
            QuickSalesOrderViewModel => "Quick Sales Order",
            QuotationsViewModel => "Quotations",
            BankReconciliationViewModel => "Bank Reconciliation",
            BarcodeGenerationViewModel => "Barcode Generation",
            GroupReportsViewModel => "Group Reports",
            GroupPaymentApprovalsViewModel => "Group Payment Approvals",
            GenericReportViewModel generic => generic.Title,
            SimpleMasterViewModel generic => generic.Title,
            _ => ScreenTitle
        };
    }

    /// <summary>
    /// The refresh is started and not awaited, so the setter returns at once.
    /// </summary>
    partial void OnActiveCompanyNameChanged(string value) => RefreshLetterheadAsync();

    partial void OnCurrentUserNameChanged(string value) => RefreshLetterheadAsync();

    /// <summary>
    /// IsOverlayOpen combines the six overlay flags, so each flag's change handler re-raises it for
    /// bindings.
    /// </summary>
    partial void OnIsShortcutsOpenChanged(bool value) => OnPropertyChanged(nameof(IsOverlayOpen));

    partial void OnIsAboutOpenChanged(bool value) => OnPropertyChanged(nameof(IsOverlayOpen));

    partial void OnIsWorkingDateOpenChanged(bool value) => OnPropertyChanged(nameof(IsOverlayOpen));

    partial void OnIsExitOpenChanged(bool value) => OnPropertyChanged(nameof(IsOverlayOpen));

    partial void OnIsDiscardConfirmOpenChanged(bool value) => OnPropertyChanged(nameof(IsOverlayOpen));

    partial void OnIsChangeDatabaseWarningOpenChanged(bool value) => OnPropertyChanged(nameof(IsOverlayOpen));

    /// <summary>The toolbar remembers whether it was left expanded.</summary>
    partial void OnIsToolbarExpandedChanged(bool value) => _settings.Set("ToolbarExpanded", value);

    /// <summary>
    /// HasStaffUnread is derived from the count, so it is re-raised whenever the count changes.
    /// </summary>
    partial void OnStaffUnreadCountChanged(int value) => OnPropertyChanged(nameof(HasStaffUnread));

    /// <summary>
    /// ShowBranchHold depends on both the hold flag and the dismissal, so it is re-raised when
    /// either changes.
    /// </summary>
    partial void OnIsBranchOnHoldChanged(bool value) => OnPropertyChanged(nameof(ShowBranchHold));

    partial void OnBranchHoldDismissedChanged(bool value) => OnPropertyChanged(nameof(ShowBranchHold));
}
