using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.App.Infrastructure;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Application.Features.Ledgers.Dtos;
using ElraTro.Desktop.Setup;
using ElraTro.Desktop.Core.Settings;


using BranoRel.Domain.Enums;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// Tally-style voucher entry for any voucher type, driven by its server-side entry
/// profile. The primary Account ledger is picked from a filtered list; the table then
/// derives each row's ledger and debit/credit from the voucher's family, and the
/// accounting view follows item rows (cash/sales/purchase) or explicit lines
/// (journal/contra/receipt/payment). GST splits itself by whether the Account is local.
/// </summary>
public partial class VoucherEntryViewModel : ViewModelBase, IKeyboardScreen, IUnsavedChanges, ISpotAlterHost
{
    /// <summary>Whether the current role may set or alter the print rules before saving.</summary>
    public bool CanChangePrintRules => PrintRules.CanChange(_settings);

    public string PrintRulesLockedText =>
        "Locked by your role. The Owner or an Administrator can allow it under Users & Roles › your role › \"Set / alter rules for print voucher before saving\" (sign in again after the change).";

    [RelayCommand]
    public void DismissFlashMessage()
    {
        FlashMessage = null;
    }

    [RelayCommand]
    public void DismissValidationWarning()
    {
        ValidationWarning = null;
        // Clearing the warning also clears every field highlight that the validation set.
        HighlightMissingParty = false;
        HighlightMissingItemLedger = false;
        HighlightMissingAccount = false;
    }

    public event System.Action<string, string, bool>? RequestNotification;

    /// <summary>
    /// Material In/Out vouchers relabel the reference field as a job, site or party reference.
    /// </summary>
    private bool IsMaterialMovement => SelectedVoucherType?.Category is
        VoucherCategory.MaterialIn or VoucherCategory.MaterialOut;

    public string ReferenceCaption =>
        IsMaterialMovement ? "Job / Site / Party Reference No." : "Ref / Inv Number";

    public string ReferenceWatermark =>
        IsMaterialMovement ? "Which job or production site" : "e.g. PO-8921";

    public string NumberCaption => IsManualNumbering ? "Voucher Number *" : "Voucher Number";

    /// <summary>
    /// The number can be typed only under manual numbering and only for a new voucher. A saved
    /// voucher's number stays fixed.
    /// </summary>
    public bool CanEditVoucherNumber => IsManualNumbering && !IsEditMode;

    /// <summary>
    /// Particulars always sit on the side opposite the Account: a Debit account gives Credit rows,
    /// and anything else gives Debit rows.
    /// </summary>
    private BalanceType ParticularsSide =>
        _accountSide == BalanceType.Debit ? BalanceType.Credit : BalanceType.Debit;

    public LedgerDto? AccountLedger
    {
        get => _accountLedger;
        set
        {
            // Same pattern as ItemLedger and TaxLedger. A null never clears the selection; only a
            // non-null value replaces it.
            if (value is null)
            {
                // A null from the binding is ignored; the current selection is re-announced
                // via a UI-thread post so the picker shows it again instead of collapsing to
                // an empty selection the same tick as the selection commit.
                if (_accountLedger is not null)
                    Dispatcher.UIThread.Post(() => OnPropertyChanged(nameof(AccountLedger)));
                return;
            }
            if (SetProperty(ref _accountLedger, value))
            {
                HighlightMissingAccount = false;
                // Changing the Account can change which side and which GST split applies, so the
                // totals are recomputed.
                RecalculateTotals();
            }
        }
    }

    public LedgerDto? ItemLedger
    {
        get => _itemLedger;
        set
        {
            if (value is null)
            {
                if (_itemLedger is not null)
                    Dispatcher.UIThread.Post(() => OnPropertyChanged(nameof(ItemLedger)));
                return;
            }
            if (SetProperty(ref _itemLedger, value))
            {
                HighlightMissingItemLedger = false;
                // Item rows take their ledger from ItemLedger, so the generated ledger lines are
                // rebuilt to match.
                SyncItemLinesToLedgerLines();
            }
        }
    }

    public LedgerDto? TaxLedger
    {
        get => _taxLedger;
        set
        {
            if (value is null)
            {
                if (_taxLedger is not null)
                    Dispatcher.UIThread.Post(() => OnPropertyChanged(nameof(TaxLedger)));
                return;
            }
            if (SetProperty(ref _taxLedger, value))
            {
                _taxAuto = false; // the user picked the tax account — don't switch it as the Account changes
                // Picking one half of a split GST pair also sets its partner before the lines are
                // rebuilt.
                PairSplitGst(value);
                SyncItemLinesToLedgerLines();
            }
        }
    }

    /// <summary>
    /// Header for the DP/LPP rate column: "LPP" (last-previous-purchase) for Sales and
    /// Credit Note, "DP Price" for every other voucher type.
    /// </summary>
    public string DpPriceOrLppHeader => SelectedVoucherType?.Category switch
    {
        VoucherCategory.Sales or VoucherCategory.CreditNote => "LPP",
        _ => "DP Price",
    };

    /// <summary>
    /// Header for the first rate column: "Rate" normally; "Rate (before tax)" when the
    /// voucher's inclusive-rate toggle is on (the inclusive column then shows instead).
    /// </summary>
    public string RateHeader => ShowInclusiveRate ? "Rate (before tax)" : "Rate";

    // --- Quick Entry: hide the heavy item columns for a fast, minimal-look grid.

    public bool IsQuickEntryActive =>
        !ShowColUom && !ShowColAltQty && !ShowColFreeQty && !ShowInclusiveRate && !ShowColDpPrice
        && !ShowColDiscount && !ShowColDiscountValue && !ShowColNetAmount && !ShowColTax
        && !ShowColStock && !ShowColHsn && !ShowColNarration;

    /// <summary>Caption of the Quick Entry toggle, showing whether it is on.</summary>
    public string QuickEntryCaption =>
        IsQuickEntryActive ? "⚡ Quick Entry (On)" : "⚡ Quick Entry (Off)";

    [RelayCommand]
    public void ToggleQuickEntryMode()
    {
        // Leaving Quick Entry turns the standard columns back on. Stock, HSN and Narration are not
        // touched here because Quick Entry only counts as active while they are already off.
        if (IsQuickEntryActive)
        {
            ShowColUom = true;
            ShowColAltQty = true;
            ShowColFreeQty = true;
            ShowColDiscount = true;
            ShowColTax = true;
            ShowColBaseRate = false;
            ShowColRate = true;
            ShowInclusiveRate = false;
            ShowColDpPrice = false;
            ShowColDiscountValue = false;
            ShowColNetAmount = false;
            ShowColAmount = true;
        }
        else
        {
            // Entering Quick Entry leaves only Rate and Amount from this set. Amount is not
            // assigned here and keeps its current value.
            ShowColStock = false;
            ShowColHsn = false;
            ShowColNarration = false;
            ShowColUom = false;
            ShowColAltQty = false;
            ShowColFreeQty = false;
            ShowColBaseRate = false;
            ShowColRate = true;
            ShowInclusiveRate = false;
            ShowColDpPrice = false;
            ShowColDiscount = false;
            ShowColDiscountValue = false;
            ShowColNetAmount = false;
            ShowColTax = false;
        }
        NotifyQuickEntry();
        // Persisted after the notify so the saved state matches the caption the user sees.
        SaveItemColumnSettings();
    }

    private void NotifyQuickEntry()
    {
        OnPropertyChanged(nameof(IsQuickEntryActive));
        OnPropertyChanged(nameof(QuickEntryCaption));
    }

    // Which item-grid columns are shown — persisted per voucher type (ColumnKey below),
    // with a shared key as fallback. Quick Entry = the qty/rate/amount row only; DP/LPP,
    // Net Amount and the like stay off by default. Reset restores the defaults and saves.

    [RelayCommand]
    public void ShowAllItemColumns()
    {
        SetItemColumns(true, false);
    }

    [RelayCommand]
    public void ResetItemColumns()
    {
        SetItemColumns(true, true);
    }

    private void SetItemColumns(bool on, bool defaults)
    {
        // While this flag is set, SaveItemColumnSettings returns without writing, so the many
        // assignments below don't each persist. The finally block clears it even if a setter
        // throws, and a single save follows once every column is set.
        _loadingColumnSettings = true;
        try
        {
            ShowColUom = on;
            ShowColAltQty = on;
            ShowColFreeQty = on;
            ShowColDiscount = on;
            ShowColTax = on;
            ShowColAmount = true;
            ShowColBaseRate = false;
            ShowColRate = true;
            // Extra columns show only for Show All (on = true, defaults = false). Reset passes
            // defaults = true, so Inclusive Rate, DP/LPP, Discount Value, Net Amount, Stock, HSN
            // and Narration go back to hidden.
            var extras = on && !defaults;
            ShowInclusiveRate = extras;
            ShowColDpPrice = extras;
            ShowColDiscountValue = extras;
            ShowColNetAmount = extras;
            ShowColStock = extras;
            ShowColHsn = extras;
            ShowColNarration = extras;
        }
        finally
        {
            _loadingColumnSettings = false;
        }
        NotifyQuickEntry();
        SaveItemColumnSettings();
    }

    /// <summary>
    /// With no voucher type selected, the category part becomes "Any", for example
    /// "ItemColumns.Any.Order".
    /// </summary>
    private string ColumnKey(string name) =>
        $"ItemColumns.{SelectedVoucherType?.Category.ToString() ?? "Any"}.{name}";

    /// <summary>
    /// Lookup order is the per-voucher-type key, then the shared key, then the fallback. A Sales
    /// voucher reading "Uom" tries "ItemColumns.Sales.Uom", then "ItemColumns.Uom", then the
    /// fallback.
    /// </summary>
    private bool GetCol(string name, bool fallback) =>
        _settings.Get<bool?>(ColumnKey(name), null)
        ?? _settings.Get<bool?>("ItemColumns." + name, fallback)
        ?? fallback;

    public event System.Action? ItemColumnOrderChanged;

    private void ApplyItemColumnOrder(IReadOnlyList<int> order, bool save)
    {
        ItemColumnOrder.Clear();
        // Every number in order must match a MovableItemColumns entry. First throws
        // InvalidOperationException when none matches.
        foreach (var column in order)
            ItemColumnOrder.Add(MovableItemColumns.First(m => m.Column == column));
        // The visible column list and the index map are rebuilt together from the same order, so
        // the grid and the mover list stay in step.
        ItemColumnMap = ColumnOrder.Map(order, MovableColumnNumbers, ItemGridColumnCount);
        if (save)
        {
            // Written under both the per-type key and the shared key. Voucher types with no order
            // of their own then pick up the most recent arrangement through the fallback in
            // LoadItemColumnSettings.
            _settings.Set(ColumnKey("Order"), ColumnOrder.Format(order));
            _settings.Set("ItemColumns.Order", ColumnOrder.Format(order));
        }
        // Raised on every apply, including loads, so the host can re-lay the grid columns.
        ItemColumnOrderChanged?.Invoke();
    }

    [RelayCommand]
    public void MoveItemColumnLeft(ItemColumnEntry entry)
    {
        MoveItemColumn(entry, -1);
    }

    [RelayCommand]
    public void MoveItemColumnRight(ItemColumnEntry entry)
    {
        MoveItemColumn(entry, 1);
    }

    private void MoveItemColumn(ItemColumnEntry? entry, int step)
    {
        if (entry is null)
            return;
        var current = ItemColumnOrder.Select(c => c.Column).ToList();
        // A step of -1 moves the column one place left and +1 moves it one place right. The move
        // is worked out on a copy of the current order, and the result is saved.
        ApplyItemColumnOrder(ColumnOrder.Move(current, entry.Column, step), true);
    }

    [RelayCommand]
    public void ResetItemColumnOrder()
    {
        ApplyItemColumnOrder(MovableColumnNumbers, true);
    }

    private void LoadItemColumnSettings()
    {
        var savedOrder = _settings.Get<string?>(ColumnKey("Order"), null)
            ?? _settings.Get<string?>("ItemColumns.Order", null);
        // Loading applies the order without saving it, so opening a voucher never writes settings.
        ApplyItemColumnOrder(ColumnOrder.Parse(savedOrder, MovableColumnNumbers), false);

        _loadingColumnSettings = true;
        try
        {
            ShowColUom = GetCol("Uom", true);
            ShowColAltQty = GetCol("AltQty", true);
            ShowColFreeQty = GetCol("FreeQty", true);
            // Base rate is never restored from settings; it always starts hidden.
            ShowColBaseRate = false;
            ShowInclusiveRate = GetCol("InclusiveRate", false);
            // Rate is forced on whenever the inclusive-rate column is off, so at least one rate
            // column is always visible.
            ShowColRate = GetCol("Rate", true) || !ShowInclusiveRate;
            ShowColDpPrice = GetCol("DpPrice", false);
            ShowColDiscount = GetCol("Discount", true);
            ShowColDiscountValue = GetCol("DiscountValue", false);
            ShowColNetAmount = GetCol("NetAmount", false);
            ShowColTax = GetCol("Tax", true);
            ShowColAmount = GetCol("Amount", true);
            ShowColStock = GetCol("Stock", false);
            ShowColHsn = GetCol("Hsn", false);
            ShowColNarration = GetCol("Narration", false);
        }
        finally
        {
            _loadingColumnSettings = false;
        }
        // The column setters can change whether the layout counts as Quick Entry, so the toggle
        // caption is refreshed once after all of them are set.
        NotifyQuickEntry();
    }

    private void SaveItemColumnSettings()
    {
        if (_loadingColumnSettings)
            return;

        (string Name, bool Shown)[] columns =
        [
            ("Uom", ShowColUom),
            ("AltQty", ShowColAltQty),
            ("FreeQty", ShowColFreeQty),
            ("Rate", ShowColRate),
            ("InclusiveRate", ShowInclusiveRate),
            ("DpPrice", ShowColDpPrice),
            ("Discount", ShowColDiscount),
            ("DiscountValue", ShowColDiscountValue),
            ("NetAmount", ShowColNetAmount),
            ("Tax", ShowColTax),
            ("Amount", ShowColAmount),
            ("Stock", ShowColStock),
            ("Hsn", ShowColHsn),
            ("Narration", ShowColNarration),
        ];
        foreach (var (name, shown) in columns)
        {
            _settings.Set(ColumnKey(name), shown);
            _settings.Set("ItemColumns." + name, shown);
        }
    }

    public int FavoriteItemsCount => StockItems.Count(i => i.IsFavorite);
    public int AllItemsCount => StockItems.Count;
    public event System.Action? RequestClose;

    /// <summary>Print the voucher currently on the sheet (host routes it).</summary>
    public event System.Action<Guid>? RequestPrint;
    /// <summary>Copy this saved voucher as a new one (host routes it).</summary>
    public event System.Action<Guid>? RequestCopy;
    /// <summary>Open Stock Query (null = show all stock); the host handles it.</summary>
    public event System.Action<Guid?>? RequestStockQuery;
    /// <summary>Open the full Stock Item master.</summary>
    public event System.Action? RequestNewStockItem;
    /// <summary>Replace the sheet's lines from a bill/GRN (host opens the voucher picker).</summary>
    public event System.Action? RequestReturnFromBill;

    /// <summary>
    /// Return-from-bill applies only to a new Debit Note, because it replaces the sheet's lines.
    /// </summary>
    public bool ShowReturnFromBill =>
        !IsEditMode && SelectedVoucherType?.Category == VoucherCategory.DebitNote;

    [RelayCommand]
    private void ReturnFromBill()
    {
        RequestReturnFromBill?.Invoke();
    }
}
