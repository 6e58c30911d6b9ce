using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.Models;
using ElraTro.Desktop.App.ViewModels.Masters;
using ElraTro.Desktop.App.ViewModels.Vouchers;
using ElraTro.Desktop.App.ViewModels.Reports;
using ElraTro.Desktop.App.ViewModels.Compliance;
using ElraTro.Desktop.App.ViewModels.Tally;
using BranoRel.Application.Utilities.License;
using BranoRel.Domain.Entities;
using BranoRel.Domain.Entities.CRM;
using BranoRel.Domain.Entities.Tally;
using BranoRel.Shared;
using ElraTro.Desktop.Client.Api;
using ElraTro.Desktop.Client.Infrastructure;
using ElraTro.Desktop.Client.ViewModels;
using ElraTro.Desktop.Core.Commands;
using ElraTro.Desktop.Core.Services;
using BranoRel.Domain.Enums;
using Avalonia.Controls;
using Microsoft.Extensions.DependencyInjection;
using ElraTro.Desktop.App.Views;
using ElraTro.Desktop.App.Services;
using ElraTro.Desktop.Sync.Services;
using ElraTro.Desktop.Sync.ViewModels;
using ElraTro.Licensing.Services;
using ElraTro.Desktop.Host.Services;
using Avalonia;

namespace ElraTro.Desktop.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{


    private ModuleViewModel? _activeModuleViewModel;

    /// <summary>
    /// Resolves the report view model, sets its key and shows it before loading, so the view is
    /// visible while data arrives. Any failure in LoadDataAsync surfaces through the async void
    /// callers, which have no catch.
    /// </summary>
    private async Task NavigateToFinanceReportAsync(string reportKey)
    {
        var vm = _serviceProvider.GetRequiredService<GenericReportViewModel>();
        vm.ReportKey = reportKey;
        CurrentView = vm;
        await vm.LoadDataAsync();
    }

    /// <summary>
    /// Builds a standalone report from a key. Only "pos-billing" gets filters and a
    /// LoadDataFunction; any other key shows an empty report titled "Report" (or "Trial Balance")
    /// and never loads data.
    /// </summary>
    private async Task OpenReportView(string reportKey)
    {
        string title = reportKey switch
        {
            "trial-balance" => "Trial Balance",
            "pos-billing" => "POS Billing",
            _ => "Report"
        };

        var vm = new StandaloneReportViewModel(title);

        switch (reportKey)
        {
            case "pos-billing":
                vm.ShowDateRange = true;
                vm.ShowCompanyName = true;
                vm.ShowFilterByCompany = true;
                vm.ShowFilterByWarehouse = true;
                vm.ShowFilterByTerminal = true;
                
                // Lookups are loaded before the filters are shown, so the company, warehouse and
                // terminal pickers have entries when the view appears.
                await vm.LoadLookupsAsync();
                
                vm.LoadDataFunction = async (v) => {
                    var request = new PosBillingReportRequest
                    {
                        FromDate = v.FromDate,
                        ToDate = v.ToDate == DateTime.Today ? DateTime.Now : v.ToDate.AddDays(1).AddTicks(-1),
                        CompanyId = v.FilterByCompanyId,
                        WarehouseId = v.FilterByWarehouseId,
                        TerminalId = v.FilterByTerminalId,
                    };
                    
                    var result = await _reportService.GetPosBillingReportAsync(request);
                    v.ReportData = result.Bills;
                };
                break;
        }

        CurrentView = vm;
        // Data loads only when a load function was set above, so keys without one show the view
        // with no query.
        if (vm.LoadDataFunction != null)
        {
            await vm.LoadDataAsync();
        }
    }

    /// <summary>
    /// Opens a voucher entry form. "ManualCreditNote" is matched case-sensitively and gets its own
    /// view model; every other type uses the generic form.
    /// </summary>
    private async Task NavigateToVoucherForm(string voucherType)
    {
        VoucherFormViewModel vm;
        switch (voucherType)
        {
            case "ManualCreditNote":
                vm = new ManualCreditNoteViewModel(_voucherService, _voucherValidationService, _productService, _units, _godowns);
                break;
            default:
                vm = new VoucherFormViewModel(voucherType, _voucherService, _voucherValidationService, _productService, _units, _godowns);
                // Category matching here ignores case, unlike the ManualCreditNote check above.
                // Types not listed keep whatever category the form sets by default.
                switch (voucherType.ToLower())
                {
                    case "salesinvoice": vm.Category = VoucherCategory.Invoices; break;
                    case "purchaseinvoice": vm.Category = VoucherCategory.Purchase; break;
                    // Orders and delivery or receipt notes share the Invoices category, purchase
                    // orders included, while a purchase invoice uses Purchase.
                    case "salesorder": case "purchaseorder": case "deliverynote": case "receiptnote": vm.Category = VoucherCategory.Invoices; break;
                }
                break;
        }

        // The form is shown before InitializeAsync finishes, so the view may briefly render
        // uninitialised fields.
        CurrentView = vm;
        await vm.InitializeAsync();
    }

}
