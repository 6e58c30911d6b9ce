/*
 * Command handlers for the main window, each exposed as a generated command, that open work panes,
 * separate windows or routes. Most pane commands share one open-or-focus path. They look up a key
 * in _panesByKey and make a found TilingPaneViewModel the ActivePane. Otherwise they build the
 * view, add a pane to CenterPanes, record it under the same key and activate it. ReplaceCenterPane
 * instead discards any pane under its key and builds a fresh one, which lets notification deep
 * links reopen a view on a chosen tab. Backend clients come from _serviceProviderRef, either
 * resolved with GetService or built with ActivatorUtilities, while the notification and
 * branch-hold commands await client calls before updating UnreadNotificationCount,
 * _allNotifications or BranchHoldBanner.
 */
namespace ElraTro.Desktop.App.ViewModels;

using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using global::BranoRel.Shared.SharedKernel;
using global::ElraTro.Desktop.App.Services;
using global::BranoRel.Application.Features.Auth;
using global::BranoRel.Application.Features.Organizations;
using global::BranoRel.Domain.Entities;
using CommunityToolkit.Mvvm.Input;
using global::BranoRel.Shared.Authorization;
using global::BranoRel.Application.Features.Notifications;
using global::BranoRel.Application.Features.Collection;
using ElraTro.Desktop.App.Views;
using System.Collections.ObjectModel;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Core;
using System.Text.Json;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using BranoRel.Application.Features.Common;

public partial class MainWindowViewModel
{
    /// <summary>
    /// Only raises ShowDatabaseConnectionWarning; nothing changes until the user confirms through
    /// ContinueChangeDatabase or backs out through CancelChangeDatabase.
    /// </summary>
    [RelayCommand]
    private void ChangeDatabaseConnection()
    {
        ShowDatabaseConnectionWarning = true;
    }

    [RelayCommand]
    private void CancelChangeDatabase()
    {
        ShowDatabaseConnectionWarning = false;
    }

    [RelayCommand]
    private void ContinueChangeDatabase()
    {
        // Hides the warning, opens the connection wizard as its own window, then closes the main
        // window. The main window is found by reflection, reading a "MainWindow" property off
        // whatever type ApplicationLifetime is. Because of the null-forgiving operators, a
        // lifetime without that property, or one where it is null, ends in a
        // NullReferenceException rather than a skipped close.
        ShowDatabaseConnectionWarning = false;
        var wizardWindow = new DatabaseConnectionWizard();
        // The wizard is shown before the main window closes, so another window is already open at
        // the moment of the close; if the app shuts down when its last window closes, this order
        // keeps it running into the wizard.
        wizardWindow.Show();
        ((Avalonia.Controls.Window)Avalonia.Application.Current!.ApplicationLifetime!.GetType()
            .GetProperty("MainWindow")!.GetValue(Avalonia.Application.Current.ApplicationLifetime)!).Close();
    }

    [RelayCommand]
    private void ToggleToolbar()
    {
        IsToolbarVisible = !IsToolbarVisible;
    }

    [RelayCommand]
    private void OpenCashDaybook()
    {
        // Open-or-focus: a pane already registered under "CashDaybook" is just made active, so
        // repeated clicks never stack duplicate panes or build a second view. The same key string
        // is used for the lookup and the registration below; if they differed, every call would
        // miss and open another pane.
        if (_panesByKey.TryGetValue("CashDaybook", out var existing))
        {
            ActivePane = existing;
            return;
        }
        // The view is constructed only after the lookup misses, so focusing an existing pane
        // creates nothing new.
        var cashDaybookContent = new Services.CashDaybookWindow();
        var pane = new TilingPaneViewModel("CashDaybook", "Book.fill", "Cash Book", cashDaybookContent);
        CenterPanes.Add(pane);
        _panesByKey["CashDaybook"] = pane;
        ActivePane = pane;
    }

    [RelayCommand]
    private void OpenBusinessFlash()
    {
        if (_panesByKey.TryGetValue("BusinessFlash", out var existing))
        {
            ActivePane = existing;
            return;
        }
        var businessFlashContent = new Services.BusinessFlashWindow();
        var pane = new TilingPaneViewModel("BusinessFlash", "ChartBar.fill", "Daily Business Flash", businessFlashContent);
        CenterPanes.Add(pane);
        _panesByKey["BusinessFlash"] = pane;
        ActivePane = pane;
    }

    [RelayCommand]
    private void OpenYearEndProcess()
    {
        if (_panesByKey.TryGetValue("YearEndProcess", out var existing))
        {
            ActivePane = existing;
            return;
        }
        var yearEndContent = new Services.YearEndProcessWindow();
        var pane = new TilingPaneViewModel("YearEndProcess", "Calendar.fill", "Year End Process", yearEndContent);
        CenterPanes.Add(pane);
        _panesByKey["YearEndProcess"] = pane;
        ActivePane = pane;
    }

    [RelayCommand]
    private void OpenReversingJournal()
    {
        if (_panesByKey.TryGetValue("ReversingJournal", out var existing))
        {
            ActivePane = existing;
            return;
        }
        var reversingContent = new Services.ReversingJournalWindow();
        var pane = new TilingPaneViewModel("ReversingJournal", "Recycle.fill", "Reversing Journal", reversingContent);
        CenterPanes.Add(pane);
        _panesByKey["ReversingJournal"] = pane;
        ActivePane = pane;
    }

    [RelayCommand]
    private void OpenMemorandum()
    {
        if (_panesByKey.TryGetValue("Memorandum", out var existing))
        {
            ActivePane = existing;
            return;
        }
        var memotContent = new Services.MemorandumWindow();
        var pane = new TilingPaneViewModel("Memorandum", "Note.fill", "Memorandum", memotContent);
        CenterPanes.Add(pane);
        _panesByKey["Memorandum"] = pane;
        ActivePane = pane;
    }

    [RelayCommand]
    private void OpenMaterialIn()
    {
        if (_panesByKey.TryGetValue("MaterialIn", out var existing))
        {
            ActivePane = existing;
            return;
        }
        var materialInContent = new Services.MaterialInWindow();
        // The tab title "Material In (GRN)" is independent of the key; only the key "MaterialIn"
        // takes part in the lookup, so a title can change freely but a renamed key changes which
        // pane is found.
        var pane = new TilingPaneViewModel("MaterialIn", "Import.fill", "Material In (GRN)", materialInContent);
        CenterPanes.Add(pane);
        _panesByKey["MaterialIn"] = pane;
        ActivePane = pane;
    }

    [RelayCommand]
    private void OpenMaterialOut()
    {
        if (_panesByKey.TryGetValue("MaterialOut", out var existing))
        {
            ActivePane = existing;
            return;
        }
        var materialOutContent = new Services.MaterialOutWindow();
        var pane = new TilingPaneViewModel("MaterialOut", "Upload.fill", "Material Out", materialOutContent);
        CenterPanes.Add(pane);
        _panesByKey["MaterialOut"] = pane;
        ActivePane = pane;
    }

    [RelayCommand]
    private void OpenRejectionIn()
    {
        if (_panesByKey.TryGetValue("RejectionIn", out var existing))
        {
            ActivePane = existing;
            return;
        }
        var rejectionInContent = new Services.RejectionInWindow();
        var pane = new TilingPaneViewModel("RejectionIn", "ArrowDownCircle.fill", "Rejection In", rejectionInContent);
        CenterPanes.Add(pane);
        _panesByKey["RejectionIn"] = pane;
        ActivePane = pane;
    }

    [RelayCommand]
    private void OpenRejectionOut()
    {
        if (_panesByKey.TryGetValue("RejectionOut", out var existing))
        {
            ActivePane = existing;
            return;
        }
        var rejectionOutContent = new Services.RejectionOutWindow();
        var pane = new TilingPaneViewModel("RejectionOut", "ArrowUpCircle.fill", "Rejection Out", rejectionOutContent);
        CenterPanes.Add(pane);
        _panesByKey["RejectionOut"] = pane;
        ActivePane = pane;
    }

    [RelayCommand]
    private void OpenRoles()
    {
        if (_panesByKey.TryGetValue("Roles", out var existing))
        {
            ActivePane = existing;
            return;
        }
        // Same open-or-focus flow, with the view constructed inline in the pane constructor.
        var pane = new TilingPaneViewModel("Roles", "Shield.fill", "Roles", new Services.RolesWindow());
        CenterPanes.Add(pane);
        _panesByKey["Roles"] = pane;
        ActivePane = pane;
    }

    [RelayCommand]
    private void OpenUsers()
    {
        if (_panesByKey.TryGetValue("Users", out var existing))
        {
            ActivePane = existing;
            return;
        }
        var pane = new TilingPaneViewModel("Users", "Group.fill", "Users", new Services.UsersWindow());
        CenterPanes.Add(pane);
        _panesByKey["Users"] = pane;
        ActivePane = pane;
    }

    [RelayCommand]
    private void OpenCreateDispatchManager()
    {
        if (_panesByKey.TryGetValue("CreateDispatchManager", out var existing))
        {
            ActivePane = existing;
            return;
        }
        // This pane shares the "CarSide.fill" icon with Vehicles & Drivers but has its own key, so
        // the two are tracked as separate panes.
        var pane = new TilingPaneViewModel("CreateDispatchManager", "CarSide.fill", "Create Dispatch Manager", new Services.CreateDispatchManagerWindow());
        CenterPanes.Add(pane);
        _panesByKey["CreateDispatchManager"] = pane;
        ActivePane = pane;
    }


    [RelayCommand]
    private void OpenSupportAccess()
    {
        // The license is checked on every call. When CanIssue refuses the "OPERATIONS.SUPPORT"
        // feature, its reason is HTML-encoded before it goes into BackendBody, so markup
        // characters in the message show as text. The route then switches to "error/license"
        // instead of the support page.
        if (!AppLicenseContext.Current.CanIssue(new FeatureCode("OPERATIONS.SUPPORT"), out var reason))
        {
            BackendBody = $"<p>{System.Net.WebUtility.HtmlEncode(reason)}</p>";
            Navigate("error/license");
            return;
        }
        Navigate("operations/support");
    }

    [RelayCommand]
    private void OpenMyProfile()
    {
        // Plain route change; no pane is created and _panesByKey is untouched.
        Navigate("profile");
    }

    [RelayCommand]
    private void OpenRestoreCompany()
    {
        var wizard = new Services.RestoreCompanyWizardWindow();
        // ShowDialog returns a Task that is discarded, so this command returns as soon as the
        // modal wizard is up and nothing here runs after it closes. The owner comes from the same
        // reflective MainWindow lookup used by ContinueChangeDatabase.
        _ = wizard.ShowDialog((Avalonia.Controls.Window)Avalonia.Application.Current!.ApplicationLifetime!.GetType()
            .GetProperty("MainWindow")!.GetValue(Avalonia.Application.Current.ApplicationLifetime)!);
    }

    [RelayCommand]
    private void OpenDailyBackupSettings()
    {
        var win = new Services.DailyBackupSettingsWindow();
        // Show with an owner opens a non-modal window tied to the main window, so the main window
        // stays usable while backup settings are open. Each call creates another settings window,
        // because nothing here tracks an open one.
        win.Show((Avalonia.Controls.Window)Avalonia.Application.Current!.ApplicationLifetime!.GetType()
            .GetProperty("MainWindow")!.GetValue(Avalonia.Application.Current.ApplicationLifetime)!);
    }

    /// <summary>
    /// These commands go through ReplaceCenterPane, so invoking one while its pane is open throws
    /// away that pane and builds a new view instead of focusing the old one. Any unsaved state in
    /// the old view goes with it.
    /// </summary>
    [RelayCommand]
    private void OpenProposePayment()   => ReplaceCenterPane("ProposePayment",   "DocEdit.fill",   "Payment",   global::ElraTro.Desktop.App.Controls.PaymentView.CreateForPay());
    [RelayCommand]
    private void OpenApprovalQueue()    => ReplaceCenterPane("ApprovalQueue",     "CheckSquare.fill","Payment Queue",new global::ElraTro.Desktop.App.Controls.PaymentQueueControl());
    [RelayCommand]
    private void OpenMyProposals()      => ReplaceCenterPane("MyProposals",       "Clock.fill",     "Proposals",          new global::ElraTro.Desktop.App.Controls.MyProposalsControl());
    [RelayCommand]
    private void OpenPaymentApprovalSettings() => ReplaceCenterPane("PaymentApprovalSettings", "Shield.fill", "Payment Approval Settings", new global::ElraTro.Desktop.App.Controls.PaymentApprovalSettingsControl());

    [RelayCommand]
    private void OpenReportConfiguration() => ReplaceCenterPane("ReportConfiguration", "CashMultiple.fill", "P&L / BS File Config", new ElraTro.Desktop.App.Views.Tasks.AutoReports.ReportConfigurationWindow());

    [RelayCommand]
    private void OpenGpPlConfig()          => ReplaceCenterPane("GpPlConfig",          "ChartLine.fill",     "GP / NP Configuration", new ElraTro.Desktop.App.Views.Tasks.AutoReports.GpPlConfigWindow());

    /// <summary>
    /// Removes any pane under key from both CenterPanes and _panesByKey before adding the
    /// replacement, which keeps the two collections in step. For example, with "ApprovalQueue"
    /// open, a "PaymentDone" notification removes it and adds a PaymentQueueControl opened on
    /// "Paid", which becomes ActivePane. The new pane is appended at the end of CenterPanes, not at
    /// the old pane's position.
    /// </summary>
    private void ReplaceCenterPane(string key, string icon, string title, UserControl content)
    {
        // Remove existing pane with same key
        if (_panesByKey.TryGetValue(key, out var existing))
        {
            CenterPanes.Remove(existing);
            _panesByKey.Remove(key);
        }
        var pane = new TilingPaneViewModel(key, icon, title, content);
        CenterPanes.Add(pane);
        _panesByKey[key] = pane;
        ActivePane = pane;
    }

    [RelayCommand]
    private void ShowWebOnly(string? arg)
    {
        // Only an argument that parses as an integer changes IsWebOnly: "1" sets it true, "0" or
        // "2" set it false, and null or "yes" leave it unchanged.
        if (int.TryParse(arg, out var i))
        {
            IsWebOnly = (i == 1);
        }
    }

    [RelayCommand]
    private void NavigateToSalesReturn()
    {
        // GetService yields null when _serviceProviderRef is null or the client is not registered,
        // and that null is passed to the SalesReturnWindow constructor instead of stopping the
        // command.
        var returnsService = _serviceProviderRef?.GetService(typeof(global::ElraTro.Desktop.Client.SalesReturnsClient)) 
            as global::ElraTro.Desktop.Client.SalesReturnsClient;

        var content = new ElraTro.Desktop.App.Views.SalesReturnWindow(returnsService);

        // This pane is never stored in _panesByKey, so reuse is detected by scanning CenterPanes
        // for a matching Key. Once the pane leaves CenterPanes, the next call opens a fresh one.
        const string PaneKey = "SalesReturn";

        // Check if the pane already exists — just focus it
        var existing = CenterPanes.FirstOrDefault(p => p.Key == PaneKey);
        if (existing != null)
        {
            ActivePane = existing;
            return;
        }

        const string PaneTitle = "Sales Returns";
        const string PaneIcon = "Reply.fill";
        var newPane = new TilingPaneViewModel(PaneKey, PaneIcon, PaneTitle, content);

        CenterPanes.Add(newPane);
        ActivePane = newPane;
    }

    [RelayCommand]
    private void NavigateToExchange()
    {
        // Follows the Sales Returns flow: the ExchangeClient may come back null from GetService,
        // and the existing pane is found by scanning CenterPanes rather than _panesByKey.
        var exchangeClient = _serviceProviderRef?.GetService(typeof(global::ElraTro.Desktop.Client.ExchangeClient)) 
            as global::ElraTro.Desktop.Client.ExchangeClient;

        var content = new ElraTro.Desktop.App.Views.ExchangeWindow(exchangeClient);

        const string PaneKey = "Exchange";
        var existing = CenterPanes.FirstOrDefault(p => p.Key == PaneKey);
        if (existing != null) { ActivePane = existing; return; }

        var pane = new TilingPaneViewModel(PaneKey, "SwapHorizontal", "Exchange", content);
        CenterPanes.Add(pane);
        ActivePane = pane;
    }

    [RelayCommand]
    private void NavigateToVehiclesDrivers()
    {
        if (_panesByKey.TryGetValue("VehiclesDrivers", out var existing))
        {
            ActivePane = existing;
            return;
        }

        var content = new ElraTro.Desktop.App.Views.VehiclesDriversWindow();

        var pane = new TilingPaneViewModel("VehiclesDrivers", "CarSide.fill", "Vehicles & Drivers", content);
        CenterPanes.Add(pane);
        _panesByKey["VehiclesDrivers"] = pane;
        ActivePane = pane;
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private async Task NavigateToImportPriceListAsync()
    {
        // The view comes from CreateAndStartImportPriceListView, which is called only when no pane
        // exists yet under ImportPriceListKey. Both branches then fall through to refresh the
        // price-list hint. If ImportPriceListHintDismissed is true after that refresh,
        // DismissPriceListHintAsync is awaited as well.
        if (_panesByKey.TryGetValue(ImportPriceListKey, out var existing))
        {
            ActivePane = existing;
        }
        else
        {
            var content = CreateAndStartImportPriceListView();
            var pane = new TilingPaneViewModel(ImportPriceListKey, "BookmarkMultiple.fill", "Price List", content);
            CenterPanes.Add(pane);
            _panesByKey[ImportPriceListKey] = pane;
            ActivePane = pane;
        }

        await RefreshImportPriceListHintAsync();
        if (ImportPriceListHintDismissed)
            await DismissPriceListHintAsync();
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void NavigateToStockLevels()
    {
        if (_panesByKey.TryGetValue("StockLevels", out var existing))
        {
            ActivePane = existing;
            return;
        }

        var content = new ElraTro.Desktop.App.Views.Stock.StockLevelsWindow();
        var pane = new TilingPaneViewModel("StockLevels", "Box.fill", "Stock", content);
        CenterPanes.Add(pane);
        _panesByKey["StockLevels"] = pane;
        ActivePane = pane;
    }

    [RelayCommand]
    private void NavigateToUpdateGps()
    {
        if (_panesByKey.TryGetValue("UpdateGPS", out var existing))
        {
            ActivePane = existing;
            return;
        }

        // The GPS client is resolved only after the lookup misses, and a null result is passed on
        // to UpdateGPSWindow as it is.
        var gpsService = _serviceProviderRef?.GetService(typeof(global::ElraTro.Desktop.Client.GPSUpdateClient)) 
            as global::ElraTro.Desktop.Client.GPSUpdateClient;

        var content = new ElraTro.Desktop.App.Views.UpdateGPSWindow(gpsService);

        var pane = new TilingPaneViewModel("UpdateGPS", "Map.fill", "Update GPS Positions", content);
        CenterPanes.Add(pane);
        _panesByKey["UpdateGPS"] = pane;
        ActivePane = pane;
    }

    [RelayCommand]
    private void NavigateToDispatchLocations()
    {
        if (_panesByKey.TryGetValue("DispatchLocations", out var existing))
        {
            ActivePane = existing;
            return;
        }

        var content = new ElraTro.Desktop.App.Views.Dispatch.DispatchLocationsWindow();
        
        // Shares the "Map.fill" icon with Update GPS Positions and Routes; the distinct keys keep
        // the panes apart.
        var pane = new TilingPaneViewModel("DispatchLocations", "Map.fill", "Returned GPS Locations", content);
        CenterPanes.Add(pane);
        _panesByKey["DispatchLocations"] = pane;
        ActivePane = pane;
    }

    [RelayCommand]
    private async Task NavigateToDealerMapAsync()
    {
        if (_panesByKey.TryGetValue("DealerMap", out var existing))
        {
            ActivePane = existing;
        }
        else
        {
            // The map view is built asynchronously, and the pane is added only after that await
            // completes. The generated async command disallows concurrent runs by default, so a
            // second invocation during creation is blocked rather than adding a second DealerMap
            // pane.
            var content = await CreateAndStartDealerMapViewAsync();
            var pane = new TilingPaneViewModel("DealerMap", "MapAlt.fill", "Dealer Map", content);
            CenterPanes.Add(pane);
            _panesByKey["DealerMap"] = pane;
            ActivePane = pane;
        }

        // As with the price list, the GPS hint is refreshed on every call, for a new or a reused
        // pane, and dismissed when GpsHintDismissed is set.
        await RefreshGpsHintAsync();
        if (GpsHintDismissed)
            await DismissGpsHintAsync();
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void NavigateToRoutes()
    {
        if (_panesByKey.TryGetValue("Routes", out var existing))
        {
            ActivePane = existing;
            return;
        }
        var content = new ElraTro.Desktop.App.Views.RoutesWindow();
        var pane = new TilingPaneViewModel("Routes", "Map.fill", "Routes", content);
        CenterPanes.Add(pane);
        _panesByKey["Routes"] = pane;
        ActivePane = pane;
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void NavigateToRouteSummary()
    {
        if (_panesByKey.TryGetValue("RouteSummary", out var existing))
        {
            ActivePane = existing;
            return;
        }
        var content = new ElraTro.Desktop.App.Views.RouteSummaryWindow();
        var pane = new TilingPaneViewModel("RouteSummary", "SummaryInfo.fill", "Route Summary", content);
        CenterPanes.Add(pane);
        _panesByKey["RouteSummary"] = pane;
        ActivePane = pane;
    }

    [RelayCommand]
    private void NavigateToNewLoadSheet()
    {
        var serviceProvider = _serviceProviderRef;
        // Without a service provider the command does nothing: no pane and no message.
        if (serviceProvider == null) return;
        // ActivatorUtilities.CreateInstance constructs a new client each time, filling its
        // constructor parameters from the provider, so each pane gets its own LoadSheetsClient and
        // ProductionOrdersClient.
        var client = ActivatorUtilities.CreateInstance<global::ElraTro.Desktop.Client.LoadSheetsClient>(serviceProvider);
        var production = ActivatorUtilities.CreateInstance<global::ElraTro.Desktop.Client.ProductionOrdersClient>(serviceProvider);
        var content = new ElraTro.Desktop.App.Views.LoadSheetWindow(client, production);
        // The key goes through ChangeKeyIfConflict and the pane is never stored in _panesByKey, so
        // every call adds another New Load Sheet pane rather than focusing an earlier one.
        var pane = new TilingPaneViewModel(ChangeKeyIfConflict("LoadSheetNew", "New Load Sheet"), "TruckBox20Filled", "New Load Sheet", content);
        CenterPanes.Add(pane);
        ActivePane = pane;
    }

    [RelayCommand]
    private void NavigateToLoadSheets()
    {
        // The lookup runs before the provider check, so an open Loaded Sheets pane is still
        // focused when _serviceProviderRef is null.
        if (_panesByKey.TryGetValue("LoadSheets", out var existing)) { ActivePane = existing; return; }
        var serviceProvider = _serviceProviderRef;
        if (serviceProvider == null) return;
        var client = ActivatorUtilities.CreateInstance<global::ElraTro.Desktop.Client.LoadSheetsClient>(serviceProvider);
        var content = new ElraTro.Desktop.App.Views.LoadSheetsPanel(client);
        var pane = new TilingPaneViewModel("LoadSheets", "TruckBox20Filled", "Loaded Sheets", content);
        CenterPanes.Add(pane);
        _panesByKey["LoadSheets"] = pane;
        ActivePane = pane;
    }


    [RelayCommand]
    private void NavigateToLineReceipt()
    {
        var serviceProvider = _serviceProviderRef;
        if (serviceProvider == null) return;
        var client = ActivatorUtilities.CreateInstance<global::ElraTro.Desktop.Client.LineReceiptClient>(serviceProvider);
        var orderClient = ActivatorUtilities.CreateInstance<global::ElraTro.Desktop.Client.ProductionOrdersClient>(serviceProvider);
        var content = new ElraTro.Desktop.App.Views.LineReceiptWindow(client, orderClient);
        // Line Receipt is a per-call form like New Load Sheet, with a new pane each time under a
        // key from ChangeKeyIfConflict. The Line Receipts list below is single-instance through
        // _panesByKey.
        var key = ChangeKeyIfConflict("LineReceipt", "Line Receipt");
        var pane = new TilingPaneViewModel(key, "List20Filled", "Line Receipt", content);
        CenterPanes.Add(pane);
        ActivePane = pane;
    }

    [RelayCommand]
    private void NavigateToLineReceipts()
    {
        if (_panesByKey.TryGetValue("LineReceipts", out var existing)) { ActivePane = existing; return; }
        var serviceProvider = _serviceProviderRef;
        if (serviceProvider == null) return;
        var client = ActivatorUtilities.CreateInstance<global::ElraTro.Desktop.Client.LineReceiptClient>(serviceProvider);
        var content = new ElraTro.Desktop.App.Views.LineReceiptsPanel(client);
        var pane = new TilingPaneViewModel("LineReceipts", "List20Filled", "Line Receipts", content);
        CenterPanes.Add(pane);
        _panesByKey["LineReceipts"] = pane;
        ActivePane = pane;
    }

    [RelayCommand]
    private void NavigateToQuickSalesOrder()
    {
        var serviceProvider = _serviceProviderRef;
        if (serviceProvider == null) return;

        // Two separate clients are built for the form, one for quick orders and one for sales
        // data, and both are handed to the window.
        var client = ActivatorUtilities.CreateInstance<global::ElraTro.Desktop.Client.QuickSalesOrderClient>(serviceProvider);
        var sales = ActivatorUtilities.CreateInstance<global::ElraTro.Desktop.Client.SalesClient>(serviceProvider);
        var content = new ElraTro.Desktop.App.Views.QuickSalesOrderWindow(client, sales);

        // The pane is not tracked in _panesByKey, so each call opens another Quick Sales Order
        // pane.
        var pane = new TilingPaneViewModel(ChangeKeyIfConflict("QuickSalesOrder", "Quick Sales Order"), "Flash20Filled", "Quick Sales Order", content);
        CenterPanes.Add(pane);
        ActivePane = pane;
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void NavigateToCollectionsBySalesman()
    {
        if (_panesByKey.TryGetValue("CollectionsBySalesman", out var existing))
        {
            ActivePane = existing;
            return;
        }

        var serviceProvider = _serviceProviderRef;
        if (serviceProvider == null) return;

        // This pane and each Quick Receipt pane build their own QuickReceiptClient through
        // ActivatorUtilities, so they never hold the same client instance.
        var receiptClient = ActivatorUtilities.CreateInstance<global::ElraTro.Desktop.Client.QuickReceiptClient>(serviceProvider);
        var content = new ElraTro.Desktop.App.Views.CollectionsBySalesmanWindow(receiptClient);

        var pane = new TilingPaneViewModel("CollectionsBySalesman", "PeopleList20Filled", "Collections by Salesman", content);
        CenterPanes.Add(pane);
        _panesByKey["CollectionsBySalesman"] = pane;
        ActivePane = pane;
    }

    [RelayCommand]
    private void NavigateToQuickReceipt()
    {
        var serviceProvider = _serviceProviderRef;
        if (serviceProvider == null) return;

        var client = ActivatorUtilities.CreateInstance<global::ElraTro.Desktop.Client.QuickReceiptClient>(serviceProvider);
        var content = new ElraTro.Desktop.App.Views.QuickReceiptWindow(client);

        // Like the other per-call forms, each invocation adds a new Quick Receipt pane instead of
        // focusing one.
        var pane = new TilingPaneViewModel(ChangeKeyIfConflict("QuickReceipt", "Quick Receipt"), "MoneyHand20Filled", "Quick Receipt", content);
        CenterPanes.Add(pane);
        ActivePane = pane;
    }

    [RelayCommand]
    private void NavigateToBankReconciliation()
    {
        var serviceProvider = _serviceProviderRef;
        if (serviceProvider == null) return;

        var client = ActivatorUtilities.CreateInstance<global::ElraTro.Desktop.Client.BankReconciliationClient>(serviceProvider);
        var content = new ElraTro.Desktop.App.Views.BankReconciliationWindow(client);

        // Bank Reconciliation also opens a new pane on every call, each with its own
        // BankReconciliationClient.
        var pane = new TilingPaneViewModel(ChangeKeyIfConflict("BankReconciliation", "Bank Reconciliation"), "ArrowSwapRight20Filled", "Bank Reconciliation", content);
        CenterPanes.Add(pane);
        ActivePane = pane;
    }

    [RelayCommand]
    private void NavigateToBarcodeGeneration()
    {
        // An open pane is found and focused before the provider is checked, so it is reachable
        // even without a provider.
        if (_panesByKey.ContainsKey("BarcodeGeneration") == true)
        {
            ActivePane = _panesByKey["BarcodeGeneration"];
            return;
        }

        var serviceProvider = _serviceProviderRef;
        if (serviceProvider == null) return;

        var itemClient = ActivatorUtilities.CreateInstance<global::ElraTro.Desktop.Client.ItemClient>(serviceProvider);
        var content = new ElraTro.Desktop.App.Views.BarcodeGenerationWindow(itemClient);

        var pane = new TilingPaneViewModel("BarcodeGeneration", "Barcode20Filled", "Barcode Generation", content);
        CenterPanes.Add(pane);
        _panesByKey["BarcodeGeneration"] = pane;
        ActivePane = pane;
    }

    [RelayCommand]
    private void NavigateToDataSecure()
    {
        if (_panesByKey.ContainsKey("DataSecure") == true)
        {
            ActivePane = _panesByKey["DataSecure"];
            return;
        }

        var serviceProvider = _serviceProviderRef;
        if (serviceProvider == null) return;

        // The backup client is created only when no Data Secure pane is open yet.
        var client = ActivatorUtilities.CreateInstance<global::ElraTro.Desktop.Client.DatabaseBackupClient>(serviceProvider);
        var content = new ElraTro.Desktop.App.Views.DataSecureWindow(client);

        var pane = new TilingPaneViewModel("DataSecure", "Shield20Filled", "Data Secure", content);
        CenterPanes.Add(pane);
        _panesByKey["DataSecure"] = pane;
        ActivePane = pane;
    }

    [RelayCommand]
    private void NavigateToGroupReports()
    {
        if (_panesByKey.ContainsKey("GroupReports") == true)
        {
            ActivePane = _panesByKey["GroupReports"];
            return;
        }

        var serviceProvider = _serviceProviderRef;
        if (serviceProvider == null) return;

        // Same single-instance flow; a missing provider leaves the command without effect and
        // shows nothing.
        var client = ActivatorUtilities.CreateInstance<global::ElraTro.Desktop.Client.GroupReportsClient>(serviceProvider);
        var content = new ElraTro.Desktop.App.Views.GroupReportsWindow(client);

        var pane = new TilingPaneViewModel("GroupReports", "DataBar20Filled", "Group Reports", content);
        CenterPanes.Add(pane);
        _panesByKey["GroupReports"] = pane;
        ActivePane = pane;
    }

    [RelayCommand]
    private void NavigateToGroupPaymentApprovals()
    {
        if (_panesByKey.ContainsKey("GroupPaymentApprovals") == true)
        {
            ActivePane = _panesByKey["GroupPaymentApprovals"];
            return;
        }

        var serviceProvider = _serviceProviderRef;
        if (serviceProvider == null) return;

        // Same flow as Group Reports, keyed by "GroupPaymentApprovals".
        var client = ActivatorUtilities.CreateInstance<global::ElraTro.Desktop.Client.GroupPaymentApprovalsClient>(serviceProvider);
        var content = new ElraTro.Desktop.App.Views.GroupPaymentApprovalsWindow(client);

        var pane = new TilingPaneViewModel("GroupPaymentApprovals", "Payment20Filled", "Group Payment Approvals", content);
        CenterPanes.Add(pane);
        _panesByKey["GroupPaymentApprovals"] = pane;
        ActivePane = pane;
    }

    [RelayCommand]
    private void NavigateToQuotations()
    {
        if (_panesByKey.ContainsKey("Quotations") == true)
        {
            ActivePane = _panesByKey["Quotations"];
            return;
        }

        var serviceProvider = _serviceProviderRef;
        if (serviceProvider == null) return;

        var client = ActivatorUtilities.CreateInstance<global::ElraTro.Desktop.Client.QuotationsClient>(serviceProvider);
        // The key and title are "Quotations", but the view placed in the pane is the quotation
        // list window.
        var content = new ElraTro.Desktop.App.Views.QuotationListWindow(client);

        var pane = new TilingPaneViewModel("Quotations", "DocumentText20Filled", "Quotations", content);
        CenterPanes.Add(pane);
        _panesByKey["Quotations"] = pane;
        ActivePane = pane;
    }

    [RelayCommand]
    private async Task OpenStaffNotificationAsync(StaffNotificationDto? n)
    {
        // A null notification returns before any server call or navigation.
        if (n == null) return;
        // Mark the specific notification as read
        try
        {
            // The client is dereferenced with the null-forgiving operator. If it is null, the
            // exception lands in the empty catch, as does any failure of MarkReadAsync. The read
            // flag and count then stay as they were, while the deep link below still runs.
            var _ = await _staffNotificationsClient!.MarkReadAsync(n.Id);
            // The count is clamped at zero: with UnreadNotificationCount already 0 it stays 0
            // instead of becoming -1.
            UnreadNotificationCount = Math.Max(0, UnreadNotificationCount - 1);
            // Keep it in the list, just flip IsRead so it grays out — updating
            // the backing list (not the visible slice) and re-slicing so the
            // indicator dots update in the same pass.
            var item = _allNotifications.FirstOrDefault(x => x.Id == n.Id);
            if (item != null) item.IsRead = true;
            ApplyNotificationSlice();
        }
        catch { }

        // Deep-link to the right tab/filter based on the notification kind,
        // so tapping an "Approved" toast lands on the Approved list — not
        // just wherever the last submission happened to sit.
        switch (n.Kind)
        {
            // The switch runs after the try/catch, so navigation happens whether or not marking
            // the notification read succeeded. Each case uses ReplaceCenterPane, so an already
            // open Payment or Payment Queue pane is rebuilt on the requested tab rather than left
            // where it was.
            case "PaymentApprovedMine":
                ReplaceCenterPane("ProposePayment", "DocEdit.fill", "Payment",
                    global::ElraTro.Desktop.App.Controls.PaymentView.CreateForPay(initialTab: "Approved"));
                break;
            case "PaymentRejectedMine":
                ReplaceCenterPane("ProposePayment", "DocEdit.fill", "Payment",
                    global::ElraTro.Desktop.App.Controls.PaymentView.CreateForPay(initialTab: "Rejected"));
                break;
            case "PaymentDone":
                ReplaceCenterPane("ApprovalQueue", "CheckSquare.fill", "Payment Queue",
                    new global::ElraTro.Desktop.App.Controls.PaymentQueueControl(initialTab: "Paid"));
                break;
            // Any other kind, including null, falls back to OpenApprovalQueue, which also rebuilds
            // the queue pane but on its default tab.
            default:
                OpenApprovalQueue();
                break;
        }
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private async Task MarkAllStaffNotificationsReadAsync()
    {
        // Unlike OpenStaffNotificationAsync, a missing client is tested up front and the command
        // simply does nothing.
        if (_staffNotificationsClient == null) return;
        try
        {
            var _ = await _staffNotificationsClient.MarkAllReadAsync();
            // The local items are flagged and the count is zeroed only after MarkAllReadAsync
            // returns. If the call throws, the empty catch leaves every local flag and the count
            // unchanged.
            foreach (var n in _allNotifications) n.IsRead = true;
            UnreadNotificationCount = 0;
            ApplyNotificationSlice();
        }
        catch { }
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private async Task CheckBranchHoldAgainAsync()
    {
        // _bootstrap is copied to a local so the same instance that passed the null test is used
        // after the await.
        var bootstrap = _bootstrap;
        var user = _serviceProviderRef?.GetService<global::ElraTro.Desktop.Host.Services.UserSessionService>();
        // Proceeding needs a bootstrap, a signed-in user, and exactly one UserOrgIds entry without
        // a semicolon. For example, ["A", "A;B"] has one such entry, "A", and goes ahead. ["A",
        // "B"] has two and ["A;B"] has none, so both show the message instead.
        if (bootstrap == null || user?.CurrentUser == null || UserOrgIds.Count(s => !s.Contains(';')) != 1)
        {
            // The message is owned by the main window when the app runs with a classic desktop
            // lifetime that has one; otherwise it has no owner.
            await Avalonia.Application.Current!.ShowMessageAsync(
                Avalonia.Application.Current?.ApplicationLifetime is global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime d
                    && d.MainWindow != null ? d.MainWindow : null,
                "Check now", "Checking for a released hold isn't available right now.");
            return;
        }

        // The guard already counted exactly one entry without a semicolon, so Single returns that
        // entry.
        var org = UserOrgIds.Single(s => !s.Contains(';'));
        var result = await bootstrap.PullNowAsync(org, user.CurrentUser);
        // The pull result is handed to BranchHoldBanner.ApplyPullResult without being inspected
        // here.
        BranchHoldBanner.ApplyPullResult(result);
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void ViewReadOnlyDuringHold()
    {
        // Only changes the route; no hold state is read or modified by this command.
        Navigate("branchhold/view-readonly");
    }
}
