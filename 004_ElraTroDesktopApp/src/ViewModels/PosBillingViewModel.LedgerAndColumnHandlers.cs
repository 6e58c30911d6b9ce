/*
 * Reacts to property changes on the POS billing view model. Ledger, voucher-type, printer, counter
 * and column choices are written to settings under names built by SettingKey or SaveColumn, and
 * the writes are skipped while _loadingSettings is set so that restoring saved values does not
 * save them back. Tender edits recompute the tender, voucher-type and counter changes start
 * refreshes, and choosing or clearing a party fills or resets the customer details.
 */
using System.Net.Http.Headers;
using ElraTro.Desktop.App.Controls;
using System.Net.Http.Json;
using System.Text.Json;
using Avalonia.Input;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client.Services;
using ElraTro.Desktop.Core.Licensing;
using ElraTro.Desktop.Core.Printing;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Application.Features.Pos;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// The POS cashier window — counter identity, a scan field and a live cart,
/// with tender, returns and exchanges.
/// </summary>
public partial class PosBillingViewModel : ViewModelBase, IKeyboardScreen, IUnsavedChanges, ISpotAlterHost
{
    /// <summary>
    /// Both tender inputs feed RecalculateTender, so the tender figures follow each edit to credit
    /// or cash given.
    /// </summary>
    partial void OnTenderCreditChanged(decimal value) => RecalculateTender();

    partial void OnCashGivenChanged(decimal value) => RecalculateTender();

    partial void OnSelectedVoucherTypeChanged(VoucherTypeChoice? value)
    {
        // A null choice is not stored, so clearing the selection leaves the last saved id in
        // settings.
        if (!_loadingSettings && value != null)
            _settings.Set(SettingKey("voucherType"), value.Id);
        // Forget the last bill id before reloading today's figures for the newly chosen voucher
        // type.
        _lastBillId = null;
        RefreshTodayAsync();
    }

    partial void OnSalesLedgerChanged(LedgerChoice? value)
    {
        // Each ledger handler below follows this pattern: skip while loading, ignore null, and
        // store the id under its own key.
        if (!_loadingSettings && value != null)
            _settings.Set(SettingKey("sales"), value.Id);
    }

    partial void OnTaxLedgerChanged(LedgerChoice? value)
    {
        if (!_loadingSettings && value != null)
            _settings.Set(SettingKey("tax"), value.Id);
    }

    partial void OnCashLedgerChanged(LedgerChoice? value)
    {
        if (!_loadingSettings && value != null)
            _settings.Set(SettingKey("cash"), value.Id);
    }

    partial void OnCardLedgerChanged(LedgerChoice? value)
    {
        if (!_loadingSettings && value != null)
            _settings.Set(SettingKey("card"), value.Id);
    }

    partial void OnUpiLedgerChanged(LedgerChoice? value)
    {
        if (!_loadingSettings && value != null)
            _settings.Set(SettingKey("upi"), value.Id);
    }

    partial void OnChequeLedgerChanged(LedgerChoice? value)
    {
        if (!_loadingSettings && value != null)
            _settings.Set(SettingKey("cheque"), value.Id);
    }

    partial void OnExchangeLedgerChanged(LedgerChoice? value)
    {
        if (!_loadingSettings && value != null)
            _settings.Set(SettingKey("exchange"), value.Id);
    }

    partial void OnCouponLedgerChanged(LedgerChoice? value)
    {
        if (!_loadingSettings && value != null)
            _settings.Set(SettingKey("coupon"), value.Id);
    }

    /// <summary>
    /// Choosing a party fills the customer name and phone from its ledger;
    /// clearing it drops any credit and restores the walk-in defaults, but
    /// only where the cashier has not typed over the filled values.
    /// </summary>
    partial void OnPartyLedgerChanged(LedgerChoice? value)
    {
        // HasParty is raised by hand here so that bindings to it update when the party changes.
        OnPropertyChanged(nameof(HasParty));
        // With no party, the slab refresh is given Guid.Empty.
        RefreshPartySlabAsync(value?.Id ?? Guid.Empty);

        // A choice whose Id is Guid.Empty counts as no party at all, so any credit is dropped.
        if (value == null || value.Id == Guid.Empty)
        {
            TenderCredit = 0m;
            // Defaults come back only where the field still holds the party's value. For example,
            // if the party filled "Ravi Traders" and the cashier then typed "Ravi", the name stays
            // "Ravi".
            if (_partyFilledName != null && CustomerName == _partyFilledName)
                CustomerName = "Cash Customer";
            if (_partyFilledPhone != null && CustomerPhone == _partyFilledPhone)
                CustomerPhone = string.Empty;
            // Tracking is cleared so that a later clear does not treat the current text as
            // party-filled.
            _partyFilledName = _partyFilledPhone = null;
            return;
        }

        // An id missing from _ledgerById leaves the customer fields as they are.
        if (_ledgerById.TryGetValue(value.Id, out var ledger))
        {
            CustomerName = _partyFilledName = ledger.Name;
            // A ledger with a blank phone leaves the current phone untouched.
            if (!string.IsNullOrWhiteSpace(ledger.PhoneNumber))
                CustomerPhone = _partyFilledPhone = ledger.PhoneNumber;
        }
    }

    /// <summary>
    /// Receipt-printer name, persisted on every non-blank change.
    /// </summary>
    [ObservableProperty]
    private string _receiptPrinter = "";

    partial void OnReceiptPrinterChanged(string value)
    {
        // A blank name never overwrites the saved printer or the print profile.
        if (_loadingSettings || string.IsNullOrWhiteSpace(value)) return;

        // Keep the unified print profile in step too.
        var profile = PrintProfiles.Load(_settings, "POS");
        // The ordinal comparison is case-sensitive, so a change in case alone still saves the
        // profile.
        if (!string.Equals(profile.PrinterName, value, StringComparison.Ordinal))
            PrintProfiles.Save(_settings, profile with { PrinterName = value });
        _settings.Set(SettingKey("printer"), value);
    }

    partial void OnCounterNumberChanged(string value)
    {
        if (_loadingSettings) return;
        // Unlike the printer, a blank counter number is saved. The shift is then refreshed for the
        // new counter.
        _settings.Set(SettingKey("counter"), value);
        RefreshShiftAsync();
    }
    [ObservableProperty] private LookupCommodity? _lookupCommodity;

    /// <summary>
    /// The lookup list is rebuilt on every change to the search text.
    /// </summary>
    partial void OnLookupSearchChanged(string value) => FillLookup();

    /// <summary>
    /// Optional billed-sale columns; every column starts visible and each
    /// visibility change is saved.
    /// </summary>
    [ObservableProperty] private bool _showBarcodeColumn = true;
    [ObservableProperty] private bool _showCategoryColumn = true;
    [ObservableProperty] private bool _showHsnColumn = true;
    [ObservableProperty] private bool _showMrpColumn = true;
    [ObservableProperty] private bool _showDescriptionColumn = true;
    [ObservableProperty] private bool _showStockColumn = true;
    /// <summary>
    /// Inclusive rate is the only column declared here that starts hidden.
    /// </summary>
    [ObservableProperty] private bool _showInclusiveRateColumn;
    [ObservableProperty] private bool _showDiscountValueColumn = true;
    [ObservableProperty] private bool _showTaxableColumn = true;
    [ObservableProperty] private bool _showTaxAmountColumn = true;

    /// <summary>
    /// Each toggle saves its new visibility under its own column name through SaveColumn.
    /// </summary>
    partial void OnShowBarcodeColumnChanged(bool value) => SaveColumn("Barcode", value);
    partial void OnShowHsnColumnChanged(bool value) => SaveColumn("Hsn", value);
    partial void OnShowMrpColumnChanged(bool value) => SaveColumn("Mrp", value);
    partial void OnShowUnitColumnChanged(bool value) => SaveColumn("Unit", value);
    partial void OnShowRateColumnChanged(bool value) => SaveColumn("Rate", value);
    partial void OnShowDiscountColumnChanged(bool value) => SaveColumn("Discount", value);
    partial void OnShowGstColumnChanged(bool value) => SaveColumn("Gst", value);
    partial void OnShowDescriptionColumnChanged(bool value) => SaveColumn("Description", value);
    partial void OnShowStockColumnChanged(bool value) => SaveColumn("Stock", value);
    partial void OnShowInclusiveRateColumnChanged(bool value) => SaveColumn("InclusiveRate", value);
    partial void OnShowDiscountValueColumnChanged(bool value) => SaveColumn("DiscountValue", value);
    partial void OnShowTaxableColumnChanged(bool value) => SaveColumn("Taxable", value);
    partial void OnShowTaxAmountColumnChanged(bool value) => SaveColumn("TaxAmount", value);
    partial void OnShowAmountColumnChanged(bool value) => SaveColumn("Amount", value);
}
