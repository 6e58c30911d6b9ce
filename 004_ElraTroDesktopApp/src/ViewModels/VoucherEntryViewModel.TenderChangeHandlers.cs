/*
 * Hooks the view model's property-change callbacks to the work each one triggers. Quick-add
 * visibility re-raises a dependent property, and cost allocation refreshes manufacturing totals. A
 * chosen BOM is applied unless suppressed, and the sync search re-filters the inbox. Every tender
 * amount or ledger change recomputes the tender.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client.Services;
using ElraTro.Desktop.App.Controls;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Shared.Enums;

namespace ElraTro.Desktop.App.ViewModels;

public partial class VoucherEntryViewModel : ViewModelBase, IKeyboardScreen, IUnsavedChanges, ISpotAlterHost
{

    /// <summary>
    /// QuickPickPanelVisible is derived from ShowQuickAdd, so bindings need an explicit
    /// notification to re-read it.
    /// </summary>
    partial void OnShowQuickAddChanged(bool value) =>
        OnPropertyChanged(nameof(QuickPickPanelVisible));

    partial void OnCostAllocationPercentChanged(decimal value) => RefreshMfgTotals();

    partial void OnSelectedMfgBomChanged(BomDto? value)
    {
        // While _mfgSuspend is set, changing the selection skips ApplyMfgBom, so the BOM can be
        // assigned without being re-applied.
        if (_mfgSuspend) return;
        ApplyMfgBom();
    }

    partial void OnSyncCentreSearchFilterChanged(string value) => ApplySyncInboxFilter();

    /// <summary>
    /// Amounts and their ledgers both feed RecalcTender, so changing either one keeps the tender
    /// figures current.
    /// </summary>
    partial void OnTenderCardChanged(decimal value) => RecalcTender();
    partial void OnTenderUpiChanged(decimal value) => RecalcTender();
    partial void OnTenderCashGivenChanged(decimal value) => RecalcTender();
    partial void OnTenderCardLedgerChanged(LedgerDto? value) => RecalcTender();
    partial void OnTenderUpiLedgerChanged(LedgerDto? value) => RecalcTender();
    partial void OnTenderChequeChanged(decimal value) => RecalcTender();
    partial void OnTenderChequeLedgerChanged(LedgerDto? value) => RecalcTender();
    partial void OnTenderCouponChanged(decimal value) => RecalcTender();
    partial void OnTenderCouponLedgerChanged(LedgerDto? value) => RecalcTender();
}
