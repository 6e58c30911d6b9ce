using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Enums;
using Microsoft.Extensions.DependencyInjection;

namespace ElraTro.Desktop.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    [RelayCommand]
    public void NavigateToVoucherTypes()
    {
        // History is pushed before the route and content change, so the entry records the screen
        // being left.
        PushCurrentToHistory();
        CurrentRoute = "/voucher-types";
        var vm = _serviceProvider.GetRequiredService<VoucherTypesViewModel>();
        vm.LoadVoucherTypesCommand.Execute(null);
        CurrentContent = vm;
    }

    // Light shell for the Inventory Info master cluster (Stock Items · Units ·
    // GST Rates · Item Groups · Stock Categories); each destination is still its
    // own real screen.
    [RelayCommand]
    public void NavigateToInventoryMaster()
    {
        PushCurrentToHistory();
        CurrentRoute = "/inventory-master-hub";
        CurrentContent = _serviceProvider.GetRequiredService<InventoryMasterHubViewModel>();
    }

    [RelayCommand]
    public void NavigateToStockItems()
    {
        PushCurrentToHistory();
        CurrentRoute = "/stock-items";
        var vm = _serviceProvider.GetRequiredService<StockItemsViewModel>();
        vm.LoadStockItemsCommand.Execute(null);
        CurrentContent = vm;
    }

    [RelayCommand]
    public void NavigateToUnits()
    {
        PushCurrentToHistory();
        CurrentRoute = "/units";
        var vm = _serviceProvider.GetRequiredService<UnitsViewModel>();
        vm.LoadUnitsCommand.Execute(null);
        CurrentContent = vm;
    }

    [RelayCommand]
    public void NavigateToGstRates()
    {
        PushCurrentToHistory();
        CurrentRoute = "/gst-rates";
        var vm = _serviceProvider.GetRequiredService<GstRatesViewModel>();
        vm.LoadRatesCommand.Execute(null);
        CurrentContent = vm;
    }

    [RelayCommand]
    public void NavigateToItemGroups()
    {
        PushCurrentToHistory();
        CurrentRoute = "/item-groups";
        // Item groups and stock categories share one view model type, and Configure selects which
        // master it shows.
        var vm = _serviceProvider.GetRequiredService<SimpleMasterViewModel>();
        vm.Configure(SimpleMasterKind.ItemGroups);
        CurrentContent = vm;
    }

    [RelayCommand]
    public void NavigateToStockCategories()
    {
        PushCurrentToHistory();
        CurrentRoute = "/stock-categories";
        var vm = _serviceProvider.GetRequiredService<SimpleMasterViewModel>();
        vm.Configure(SimpleMasterKind.StockCategories);
        CurrentContent = vm;
    }

    [RelayCommand]
    public void NavigateToPriceLists()
    {
        PushCurrentToHistory();
        CurrentRoute = "/inventory/pricelists";
        var vm = _serviceProvider.GetRequiredService<PriceListMatrixViewModel>();
        // Close pops history rather than choosing a fixed screen, so the caller decides where to
        // return.
        vm.RequestClose += NavigateBack;
        vm.InitializeAsync();
        CurrentContent = vm;
    }

    /// <summary>
    /// Routes a report tile into its own screen: Trial Balance, Profit &amp; Loss and
    /// Balance Sheet each open the financial statement in their own mode; reports
    /// without a dedicated screen open the generic report.
    /// </summary>
    public void OpenReport(ReportDefinition def)
    {
        switch (def.Screen)
        {
            case ReportScreen.TrialBalance:
                NavigateToFinancialStatement(FinancialReportMode.TrialBalance);
                break;
            case ReportScreen.ProfitAndLoss:
                NavigateToFinancialStatement(FinancialReportMode.ProfitAndLoss);
                break;
            case ReportScreen.BalanceSheet:
                NavigateToFinancialStatement(FinancialReportMode.BalanceSheet);
                break;
            case ReportScreen.OutstandingReceivables:
                NavigateToOutstandingBills(isReceivables: true);
                break;
            case ReportScreen.OutstandingPayables:
                NavigateToOutstandingBills(isReceivables: false);
                break;
            case ReportScreen.VoucherRegister:
                NavigateToVoucherRegister(def.RegisterCategory);
                break;
            case ReportScreen.LedgerStatement:
                NavigateToLedgerStatement();
                break;
            case ReportScreen.StockMovement:
                NavigateToStockMovementReport();
                break;
            case ReportScreen.StockQuery:
                // Null means no stock item is preselected.
                NavigateToStockQuery(null);
                break;
            case ReportScreen.BusinessMonitor:
                NavigateToBusinessMonitor();
                break;
            case ReportScreen.Compliance:
                // A missing compliance tab opens tab 0.
                NavigateToComplianceTab(def.ComplianceTab ?? 0);
                break;
            case ReportScreen.BomMaster:
                NavigateToBomMaster();
                break;
            case ReportScreen.DayBook:
                NavigateToVouchers();
                break;
            case ReportScreen.PendingSalesOrders:
                NavigateToPendingSalesOrders();
                break;
            case ReportScreen.MyProposals:
                OpenPaymentApprovals(2);
                break;
            case ReportScreen.TargetDashboard:
                NavigateToTargetDashboard();
                break;
            case ReportScreen.TradingPl:
                // Trading & P&L screen with drill-down and stock summary.
                NavigateToTradingPl(null, null);
                break;
            default:
                NavigateToGenericReport(def);
                break;
        }
    }

    public void NavigateToGenericReport(ReportDefinition def) =>
        NavigateToGenericReport(def, null, null);

    public void NavigateToGenericReport(
        ReportDefinition def, DateTimeOffset? from, DateTimeOffset? to)
    {
        PushCurrentToHistory();
        CurrentRoute = "/reports/" + def.Key;
        var vm = _serviceProvider.GetRequiredService<GenericReportViewModel>();
        // Each navigation resolves a view model and subscribes to its events; the resolved
        // instance and its handlers are tied to this navigation.
        vm.RequestClose += CloseReportScreen;
        // Back to where the user was — not all the way out to the report list.
        vm.RequestOpenConfiguration += () => OpenReportConfigurationTab();
        vm.RequestOpenLedgerStatement += (id, name, f, t) =>
            NavigateToLedgerStatement(id, name, f, t);
        vm.RequestOpenVoucher += id => NavigateToEditVoucher(id);
        vm.RequestOpenStockQuery += id => NavigateToStockQuery(id);
        // A sub-report opens as another report screen on top of this one with its own history
        // entry.
        vm.RequestOpenSubReport += (d, f, t) => NavigateToGenericReport(d, f, t);
        vm.Configure(def, from, to);
        CurrentContent = vm;
    }

    // ── Report Configurations ───────────────────────────────────────────
    [RelayCommand]
    public void NavigateToReportConfiguration()
    {
        OpenReportConfigurationTab();
    }

    /// <summary>Opens Report Configurations on a chosen tab; Esc returns to where
    /// the user opened it from (e.g. a Profit &amp; Loss screen), not Reports hub.</summary>
    public void OpenReportConfigurationTab(int tab = 0)
    {
        PushCurrentToHistory();
        CurrentRoute = "/settings/report-configurations";
        var vm = _serviceProvider.GetRequiredService<ReportConfigurationViewModel>();
        vm.RequestClose += NavigateBack;
        vm.InitializeAsync(tab);
        CurrentContent = vm;
    }

    // ── Administration ──────────────────────────────────────────────────
    [RelayCommand]
    public void NavigateToAdministration()
    {
        PushCurrentToHistory();
        CurrentRoute = "/administration";
        var vm = _serviceProvider.GetRequiredService<AdministrationViewModel>();
        vm.LoadDataCommand.Execute(null);
        CurrentContent = vm;
    }

    // ── Recycle Bin ─────────────────────────────────────────────────────
    [RelayCommand]
    public void NavigateToRecycleBin()
    {
        PushCurrentToHistory();
        CurrentRoute = "/recycle-bin";
        var vm = _serviceProvider.GetRequiredService<RecycleBinViewModel>();
        vm.LoadRecycleBinCommand.Execute(null);
        CurrentContent = vm;
    }

    // ── Audit Logs ──────────────────────────────────────────────────────
    [RelayCommand]
    public void NavigateToAuditLogs()
    {
        PushCurrentToHistory();
        CurrentRoute = "/audit-logs";
        var vm = _serviceProvider.GetRequiredService<AuditLogsViewModel>();
        vm.LoadLogsCommand.Execute(null);
        CurrentContent = vm;
    }

    // ── Vouchers Day Book ───────────────────────────────────────────────
    [RelayCommand]
    public void NavigateToVouchers()
    {
        PushCurrentToHistory();
        CurrentRoute = "/vouchers";
        var vm = _serviceProvider.GetRequiredService<DayBookViewModel>();
        vm.RequestNewVoucher += () => NavigateToNewVoucher();
        vm.RequestEditVoucher += id => NavigateToEditVoucher(id);
        vm.RequestPrintVoucher += id => NavigateToPrintVoucher(id);
        vm.RequestCopyVoucher += id => NavigateToCopyVoucher(id);
        vm.LoadVoucherTypesAsync();
        vm.LoadVouchersAsync();
        CurrentContent = vm;
    }

    [RelayCommand]
    public void NavigateToNewVoucher()
        => NavigateToNewVoucher(null);

    /// <summary>
    /// Opens the WhatsApp / SMS share for a saved voucher; a failure is reported
    /// as a notification.
    /// </summary>
    public async Task ShareVoucherAsync(Guid voucherId, bool isPos = false)
    {
        try
        {
            // Any failure, including one from resolving the printer service, is turned into a
            // warning notification and not rethrown.
            await _serviceProvider.GetRequiredService<ElraTro.Desktop.App.Infrastructure.VoucherPrinter>()
                .OpenShareAsync(voucherId, isPos);
        }
        catch (Exception ex)
        {
            Notify?.Invoke("WhatsApp / SMS",
                "The voucher could not be opened for sending: " + ErpApi.Friendly(ex), true, null);
        }
    }

    private VoucherEntryViewModel CreateVoucherEntryViewModel()
    {
        var vm = _serviceProvider.GetRequiredService<VoucherEntryViewModel>();
        // The close handler captures this editor instance so CloseVoucherScreen can find its
        // counter mapping.
        vm.RequestClose += () => CloseVoucherScreen(vm);
        vm.RequestPrint += id => NavigateToPrintVoucher(id);
        // POS Page-1 Barcode button → the barcode printing screen, pre-loaded with the bill's
        // lines that carry an item (quantities as keyed).
        vm.RequestBarcodePrint += lines => NavigateToBarcodePrintingFor(lines);
        // The voucher is already saved when this runs, so a print failure is reported and the save
        // is not undone; the printer's result text is appended to the editor's status line.
        vm.RequestAfterSavePrint += async (id, preview) =>
        {
            try
            {
                var info = await _serviceProvider.GetRequiredService<ElraTro.Desktop.App.Infrastructure.VoucherPrinter>()
                    .PrintAsync(id, preview);
                // Trim removes the leading gap when StatusMessage was empty.
                vm.StatusMessage = (vm.StatusMessage + "  " + info).Trim();
            }
            catch (Exception ex)
            {
                Notify?.Invoke("Print",
                    "The voucher is saved but could not be printed: " + ex.Message, true, null);
            }
        };
        // Page 1 can browse bills with the same print actions as the Day Book / day-book-report.
        vm.BillList.PrintMany = (ids, preview) =>
            _serviceProvider.GetRequiredService<ElraTro.Desktop.App.Infrastructure.VoucherPrinter>()
                .PrintManyAsync(ids, preview);
        // Page 1's own WhatsApp / SMS action for a bill found in the browser.
        vm.BillList.ShareBill = id => ShareVoucherAsync(id);
        // Share button on the bill screen.
        vm.RequestShare += id => ShareVoucherAsync(id);
        vm.RequestCompliance += NavigateToCompliance;
        vm.RequestCopy += id => NavigateToCopyVoucher(id);
        // Builds an ad hoc report definition for this bill, using the voucher date as both the
        // start and the end of the range; a blank voucher number gives the plain title.
        vm.RequestItemProfitability += (id, number) =>
            NavigateToGenericReport(new ReportDefinition(
                "voucher-item-profitability",
                string.IsNullOrWhiteSpace(number) ? "Item Profitability" : $"Item Profitability — {number}",
                "Inventory",
                "Profit or loss on each item of this bill, at the cost of the stock it used (the company's margin method)",
                $"reports/vouchers/{id}/item-profitability", ReportParams.None), vm.VoucherDate, vm.VoucherDate);
        vm.RequestEdit += id => NavigateToEditVoucher(id);
        vm.RequestStockQuery += id => NavigateToStockQuery(id);
        vm.RequestNewStockItem += () => NavigateToStockItems();
        vm.RequestReturnFromBill += NavigateToSalesReturn;
        vm.RequestNotification += (title, message, isWarning) =>
            Notify?.Invoke(title, message, isWarning, null);
        vm.RequestDiscardConfirm += AskDiscard;
        return vm;
    }

    public void NavigateToNewVoucher(object? parameter)
    {
        // Push to the back-stack so Back works (not when already on a voucher screen).
        if (CurrentContent is not VoucherEntryViewModel) PushCurrentToHistory();

        CurrentRoute = $"/vouchers/new";

        var vm = CreateVoucherEntryViewModel();
        // Counter (PosBillingViewModel) opens Page-2 bills — remember it so the Page-2
        // close button reverts to the counter instead of Day Book; cascades to
        // consecutive P2/P3 opens.
        if (CurrentContent is VoucherEntryViewModel opener &&
            _posReturn.TryGetValue(opener, out var pos))
            _posReturn.AddOrUpdate(vm, pos);
        Guid? copiedFromId = null;
        VoucherCategory? typeId = null; // type being opened (for Page-2 return)
        // A Guid copies an existing voucher; a VoucherTypeDto both seeds from that row and opens
        // its category; a bare VoucherCategory only picks the type; any other value, including
        // null, opens the default new voucher.
        if (parameter is Guid id) { copiedFromId = id;  }
        else if (parameter is VoucherTypeDto sibling)
        {
            copiedFromId = sibling.Id; // seed from the clicked row
            typeId = sibling.Category; //  + open that type (multi-type Page 2)
        }
        else if (parameter is VoucherCategory c) typeId = c;
        // Not awaited: the screen is shown at once and fills in when loading finishes. The same
        // fire-and-forget pattern applies to the other InitializeAsync and Load calls in this
        // class.
        vm.InitializeNewVoucherAsync(typeId, copiedFromId);

        CurrentContent = vm;
    }

    public void NavigateToEditVoucher(Guid voucherId)
    {
        // Push so breadcrumb "Edit Voucher" → Back lands correctly.
        PushCurrentToHistory();

        CurrentRoute = $"/vouchers/{voucherId}/edit";

        var vm = CreateVoucherEntryViewModel();
        vm.LoadVoucherForEditAsync(voucherId);

        CurrentContent = vm;
    }

    /// <summary>
    /// A bill opened FROM the counter returns there on close instead of
    /// dropping back to Day Book.
    /// </summary>
    private void NavigateToEditVoucherFromPos(PosBillingViewModel counter, Guid voucherId)
    {
        NavigateToEditVoucher(voucherId);
        // The mapping is added after NavigateToEditVoucher has set CurrentContent, and only if
        // that content is a voucher editor.
        if (CurrentContent is VoucherEntryViewModel vm) _posReturn.AddOrUpdate(vm, counter);
    }

    /// <summary>
    /// Esc on a counter-opened editor: rewind Back-history to the counter and
    /// return to it by pure navigation, without rebuilding it.
    /// Returns false when the editor was not opened from a counter in history.
    /// </summary>
    private bool ReturnToPosCounter()
    {
        // A counter that is already closing is not returned to; the caller then falls back to
        // normal Back handling.
        if (CurrentContent is not VoucherEntryViewModel vm ||
            !_posReturn.TryGetValue(vm, out var counter) ||
            counter.IsClosing)
            return false;
        // Back is only meaningful if the counter is in the history we pop — a
        // direct navigation (restore/startup) would otherwise swap the counter
        // in with no history unwind and no refresh; fall through to normal Back.
        if (!_navigationHistory.Any(h => ReferenceEquals(h.Content, counter)))
            return false;
        // Pops entries up to and including the counter's own entry, so history is left as it was
        // when the counter was current; the Count guard only matters if history changes between
        // the Any check and here.
        while (_navigationHistory.Count > 0 && !ReferenceEquals(_navigationHistory.Pop().Content, counter)) { }
        // Clears any deferred history push and the refresh-on-back flag, since this return is a
        // Back and must not add an entry or reload the counter's previous screen.
        _pushPending = false;          // the deferred pick is moot: Back used
        _refreshOnBack = false;
        CurrentRoute = "/vouchers/pos";
        // Setting _navigatingBack around the content swap marks this as a Back, so the setter
        // treats it as history navigation; the finally resets the flag even if the swap throws.
        _navigatingBack = true;
        try { CurrentContent = counter; }
        finally { _navigatingBack = false; }
        // Called after the counter is current again, so it can refresh itself without being
        // rebuilt.
        counter.ReturnedFromVoucher();
        return true;
    }

    public void NavigateToCopyVoucher(Guid sourceVoucherId)
    {
        PushCurrentToHistory();

        CurrentRoute = $"/vouchers/new?copyFrom={sourceVoucherId}";

        var vm = CreateVoucherEntryViewModel();
        vm.LoadVoucherAsCopyAsync(sourceVoucherId);

        CurrentContent = vm;
    }

    public void NavigateToPrintVoucher(Guid voucherId)
    {
        PushCurrentToHistory();

        CurrentRoute = $"/vouchers/{voucherId}/print";

        var vm = _serviceProvider.GetRequiredService<VoucherPrintViewModel>();
        vm.RequestClose += NavigateBack;
        vm.LoadVoucherAsync(voucherId);

        CurrentContent = vm;
    }

    /// <summary>
    /// Closes a report screen: steps Back while an earlier screen (other than
    /// the counter) is in the history; otherwise clears the history and opens
    /// the reports hub.
    /// </summary>
    private void CloseReportScreen()
    {
        // Only earlier screens count: entries with no content, the report itself and the POS
        // counter are ignored, so a report opened straight from the counter goes to the hub
        // instead of the counter.
        if (_navigationHistory.Any(h => h.Content is not null && h.Content != CurrentContent
                                        && h.Content is not PosBillingViewModel))
        {
            NavigateBack();
            return;
        }

        // With nothing useful to go back to, history is cleared, and the hub becomes the root so
        // its own Back does not loop into the closed report.
        _navigationHistory.Clear();
        // A pending deferred push would otherwise record the closed report after the clear.
        _pushPending = false;
        CurrentRoute = "/reports-hub";
        var vm = _serviceProvider.GetRequiredService<ReportsHubViewModel>();
        vm.OpenReport += OpenReport;
        vm.RequestClose += NavigateBack;
        vm.RequestOpenConfiguration += () => OpenReportConfigurationTab();
        CurrentContent = vm;
    }

    // ── Reports Hub ─────────────────────────────────────────────────────
    [RelayCommand]
    public void NavigateToReports()
    {
        PushCurrentToHistory();
        CurrentRoute = "/reports-hub";
        var vm = _serviceProvider.GetRequiredService<ReportsHubViewModel>();
        vm.OpenReport += OpenReport;
        vm.RequestClose += NavigateBack;
        vm.RequestOpenConfiguration += () => OpenReportConfigurationTab();
        CurrentContent = vm;
    }

    // ── Financial Statement ─────────────────────────────────────────────
    [RelayCommand]
    public void NavigateToFinancialStatement(FinancialReportMode mode = FinancialReportMode.TrialBalance)
    {
        NavigateToFinancialStatement(mode, null, null);
    }

    public void NavigateToFinancialStatement(FinancialReportMode mode, DateOnly? from, DateOnly? to)
    {
        PushCurrentToHistory();
        // The route is derived from the mode name, for example ProfitAndLoss gives
        // "/reports/profitandloss".
        CurrentRoute = "/reports/" + mode.ToString().ToLowerInvariant();
        var vm = _serviceProvider.GetRequiredService<FinancialStatementViewModel>();
        vm.RequestClose += NavigateBack;
        // Drill from a line straight into its ledger statement.
        vm.RequestDrillDown += (ledgerId, name, f, t) =>
            NavigateToLedgerStatement(ledgerId, name, f, t);
        vm.RequestOpenProfitAndLoss += (f, t) =>
            NavigateToFinancialStatement(FinancialReportMode.ProfitAndLoss, f, t);
        vm.RequestOpenStockSummary += (f, t) =>
            OpenCatalogReport("stock-summary", f, t);
        vm.RequestOpenStockValuationHistory += () =>
            OpenCatalogReport("stock-valuation-history", null, null);
        vm.InitializeAsync(mode, from, to);
        CurrentContent = vm;
    }

    // ── Trading & P&L (stock-adjusted) ──────────────────────────────────
    public void NavigateToTradingPl(DateOnly? from, DateOnly? to)
    {
        PushCurrentToHistory();
        CurrentRoute = "/reports/trading-pl";
        var vm = _serviceProvider.GetRequiredService<TradingPlViewModel>();
        vm.RequestClose += NavigateBack;
        vm.RequestDrillDown += (ledgerId, name, f, t) =>
            NavigateToLedgerStatement(ledgerId, name, f, t);
        vm.RequestOpenStockSummary += (f, t) =>
            OpenCatalogReport("stock-summary", f, t);
        vm.InitializeAsync(from, to);
        CurrentContent = vm;
    }

    /// <summary>Open a catalogued report (by key) with an optional date range.</summary>
    private void OpenCatalogReport(string key, DateOnly? from, DateOnly? to)
    {
        var def = ReportCatalog.All.FirstOrDefault(r => r.Key == key);
        // Converts a date to midnight of that day as a DateTimeOffset; for example 2024-04-01
        // becomes 2024-04-01 00:00 with the local offset. A null date stays null, which means no
        // range bound.
        DateTimeOffset? D(DateOnly? d) => d is { } x
            ? new DateTimeOffset(x.ToDateTime(TimeOnly.MinValue))
            : null;
        // An unknown key opens nothing and leaves history untouched.
        if (def == null) return;
        NavigateToGenericReport(def, D(from), D(to));
    }

    // ── Ledger Statement ────────────────────────────────────────────────
    [RelayCommand]
    public void NavigateToLedgerStatement()
    {
        NavigateToLedgerStatement(null, null);
    }

    public void NavigateToLedgerStatement(Guid? ledgerId, string? ledgerName)
    {
        NavigateToLedgerStatement(ledgerId, ledgerName, null, null);
    }

    public void NavigateToLedgerStatement(Guid? ledgerId, string? ledgerName, DateOnly? from, DateOnly? to)
    {
        PushCurrentToHistory();
        CurrentRoute = "/reports/ledger-statement";
        var vm = _serviceProvider.GetRequiredService<LedgerStatementViewModel>();
        vm.RequestClose += NavigateBack;
        vm.RequestOpenVoucher += id => NavigateToEditVoucher(id);
        // Ledger statements opened from here are never marked as opened from a ledger row.
        vm.InitializeAsync(ledgerId, ledgerName, fromDate: from, toDate: to);
        CurrentContent = vm;
    }

    // ── Voucher Register ────────────────────────────────────────────────
    [RelayCommand]
    public void NavigateToVoucherRegister(VoucherCategory? category = null)
    {
        PushCurrentToHistory();
        CurrentRoute = "/reports/voucher-register";
        var vm = _serviceProvider.GetRequiredService<VoucherRegisterViewModel>();
        vm.RequestClose += NavigateBack;
        vm.RequestOpenVoucher += id => NavigateToEditVoucher(id);
        vm.InitializeAsync(category);
        CurrentContent = vm;
    }

    // ── Outstanding Bills ───────────────────────────────────────────────
    [RelayCommand]
    public void NavigateToOutstandingBills(bool isReceivables = true)
    {
        PushCurrentToHistory();
        CurrentRoute = "/reports/outstanding-bills";
        var vm = _serviceProvider.GetRequiredService<OutstandingBillsViewModel>();
        vm.RequestClose += NavigateBack;
        vm.RequestOpenLedger += (ledgerId, name) =>
            NavigateToLedgerStatement(ledgerId, name);
        vm.InitializeAsync(isReceivables);
        CurrentContent = vm;
    }

    // ── Business Monitor (Daily Balance Monitoring tiles + drill-downs) ──
    [RelayCommand]
    public void NavigateToBusinessMonitor()
    {
        PushCurrentToHistory();
        CurrentRoute = "/reports/business-monitor";
        var vm = _serviceProvider.GetRequiredService<BusinessMonitorViewModel>();
        vm.RequestClose += NavigateBack;
        vm.InitializeAsync();
        CurrentContent = vm;
    }

    [RelayCommand]
    public void NavigateToStockJournal()
    {
        PushCurrentToHistory();
        CurrentRoute = "/vouchers/stock-journal";
        var vm = CreateVoucherEntryViewModel();
        vm.InitializeNewVoucherAsync(VoucherCategory.StockJournal);
        CurrentContent = vm;
    }

    [RelayCommand]
    public void NavigateToManufacturingJournal()
    {
        PushCurrentToHistory();
        CurrentRoute = "/vouchers/manufacturing-journal";
        var vm = CreateVoucherEntryViewModel();
        vm.InitializeNewVoucherAsync(VoucherCategory.ManufacturingJournal);
        CurrentContent = vm;
    }
}
