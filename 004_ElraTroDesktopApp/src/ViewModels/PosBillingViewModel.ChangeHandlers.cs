using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.Controls;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Domain.Enums;
using Microsoft.Extensions.DependencyInjection;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// POS Bill tab — cash-register look-alike.
/// </summary>
public partial class PosBillingViewModel : ViewModelBase, IKeyboardScreen, IUnsavedChanges, ISpotAlterHost
{
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _liveReceiptAscii = "Add items to build receipt";
    [ObservableProperty] private int _heldBillsCount;
    [ObservableProperty] private bool _hasActiveShift;
    [ObservableProperty] private string? _lastBillNumber = string.Empty;
    [ObservableProperty] private decimal _lastBillAmount;
    [ObservableProperty] private bool _hasLastBill;

    // Daily transaction (today's running total, visible on the Today row).
    [ObservableProperty] private decimal _todayValue;

    // Party slab display.
    [ObservableProperty] private string? _partySlabText = string.Empty;

    // Exit confirmation modal.
    [ObservableProperty] private bool _isExitConfirmOpen;
    /// <summary>
    /// These Has* properties are derived from the bill-view fields, so a change notice is raised
    /// for each one whenever its source field changes.
    /// </summary>
    partial void OnBillViewCashierChanged(string value) => OnPropertyChanged(nameof(BillViewHasCashier));
    partial void OnBillViewNarrationChanged(string value) => OnPropertyChanged(nameof(BillViewHasNarration));
    partial void OnBillViewRoundOffChanged(decimal value) => OnPropertyChanged(nameof(BillViewHasRoundOff));
    partial void OnBillViewMessageChanged(string value) => OnPropertyChanged(nameof(BillViewHasMessage));

    partial void OnBarcodeInputChanged(string value)
    {
        // Null input is treated as empty, and surrounding whitespace is ignored before any
        // parsing.
        var normalized = value?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ClearSuggestions();
            return;
        }

        // Gun scans emit "<qty>*<barcode>" (e.g. "1*8904043900184"). The qty is consumed in
        // CommitBarcodeEntryAsync, but live search must filter on the BARCODE portion only —
        // otherwise the suggestion popup goes empty as soon as '*' is typed, because no item
        // name/part-number contains the literal "1*...". Strip the qty prefix for display.
        var query = normalized;
        var qtyMarkerIdx = query.IndexOf('*');
        // The prefix is stripped only when the text before '*' parses as a positive decimal and
        // '*' is not the first character; "0*123", "abc*123" or "*123" are searched as typed,
        // asterisk included.
        if (qtyMarkerIdx > 0 && decimal.TryParse(query.AsSpan(0, qtyMarkerIdx),
                                                 out var parsedQty) && parsedQty > 0)
        {
            query = query[(qtyMarkerIdx + 1)..].Trim();
        }

        // If only the qty was typed (no barcode yet) there is nothing to search; clear the popup.
        if (string.IsNullOrWhiteSpace(query) || CachedItems.Count == 0)
        {
            ClearSuggestions();
            return;
        }

        // Matching is a case-insensitive substring test on name, barcode, part number or any
        // alias, capped at 20 results so the popup stays short on large item caches.
        var matches = CachedItems
            .Where(i =>
                i.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                (i.Barcode is not null && i.Barcode.Contains(query, StringComparison.OrdinalIgnoreCase)) ||
                (i.PartNumber is not null && i.PartNumber.Contains(query, StringComparison.OrdinalIgnoreCase)) ||
                (i.Aliases is not null && i.Aliases.Any(a => a.Contains(query, StringComparison.OrdinalIgnoreCase))))
            .Take(20)
            .ToList();

        ScanSuggestions.Clear();
        foreach (var item in matches) ScanSuggestions.Add(item);
        HasScanSuggestions = ScanSuggestions.Count > 0;
        // The first match is preselected so that Enter can pick it without moving through the
        // list; with no matches this is null and the popup is hidden.
        SelectedScanSuggestion = ScanSuggestions.FirstOrDefault();
    }
    /// <summary>
    /// Customer name and phone appear on the live receipt preview, so it is rebuilt on every edit.
    /// </summary>
    partial void OnCustomerNameChanged(string value) => UpdateAsciiPreview();
    partial void OnCustomerPhoneChanged(string value) => UpdateAsciiPreview();

    partial void OnBillDiscountPercentChanged(decimal value)
    {
        // Out-of-range values are clamped and written back, which raises this handler again with
        // the clamped value and recalculates then; e.g. 120 becomes 100, -5 becomes 0. In-range
        // values recalculate directly, so totals are computed once per accepted value.
        if (value < 0 || value > 100) BillDiscountPercent = Math.Clamp(value, 0, 100);
        else RecalculateTotals();
    }

    /// <summary>
    /// Any non-cash tender change recomputes the tender split.
    /// </summary>
    partial void OnTenderCardChanged(decimal value) => RecalculateTender();
    partial void OnTenderUpiChanged(decimal value)  => RecalculateTender();
    partial void OnTenderChequeChanged(decimal value) => RecalculateTender();
    partial void OnTenderCouponChanged(decimal value) => RecalculateTender();
}
