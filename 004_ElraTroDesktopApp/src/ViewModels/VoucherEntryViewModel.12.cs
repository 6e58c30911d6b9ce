using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BranoRel.Application.Features.Ledgers;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Application.Features.Inventory;
using BranoRel.Application.Vouchers.Interfaces;
using BranoRel.Application.Vouchers.Dtos;
using BranoRel.Application.Vouchers.Engine;
using ElraTro.Desktop.Core.Posting;
using ElraTro.Desktop.Core.VM;
using ElraTro.Desktop.Core.Entry;
using ElraTro.Desktop.Core.Voucher;
using ElraTro.Desktop.App.Services;
using BranoRel.Domain.Company;
using BranoRel.Shared;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Services;
using ElraTro.Desktop.App.Views;
using ElraTro.Desktop.App.Controls;
using AA = Avalonia.Application;

namespace ElraTro.Desktop.App.ViewModels
{
    /// <summary>
    /// VM for the composite Voucher Entry screen.
    ///
    /// <see cref="IUnsavedChanges"/> only prompts for the discard path.
    /// </summary>
    public partial class VoucherEntryViewModel : ViewModelBase, IKeyboardScreen, IUnsavedChanges, ISpotAlterHost
    {
        // ───────────────────────── State ─────────────────────────

        /// <summary>True while inside the constructor. Set to <c>false</c> at the end of the constructor.
        /// Guards any work in partial property handlers that requires services to be wired up.</summary>
        private readonly bool _isInitializing = true;

        private VoucherType _voucherType = VoucherType.Sales;
        public VoucherType VoucherType
        {
            get => _voucherType;
            // Every derived flag below depends on VoucherType, so each is re-raised after the
            // column settings for the new type are loaded. RecalculateTotals runs last so the
            // totals use the new type's rules.
            private set
            {
                _voucherType = value;
                // This must run before the notifications because the column flags it loads feed
                // ShowUnitColumn and ShowDiscountColumns.
                LoadColumnSetting(value);
                OnPropertyChanged(nameof(ShowUnitColumn));
                OnPropertyChanged(nameof(ShowDiscountColumns));
                OnPropertyChanged(nameof(ShowAmountColumnBehindParticulars));
                OnPropertyChanged(nameof(ShowQtyCaption));
                OnPropertyChanged(nameof(ShowRateCaption));
                OnPropertyChanged(nameof(ShowAmountCaption));
                OnPropertyChanged(nameof(IsSingleAccountMode));
                RecalculateTotals();
            }
        }

        // Free-form fields
        [ObservableProperty] private string? _voucherNumber;
        [ObservableProperty] private string? _referenceNumber;
        [ObservableProperty] private string? _narration;

        // Party this voucher is dedicated to. Null = no party picked.
        [ObservableProperty]
        private LedgerDto? _selectedPartyLedger;

        // Read-only buyer-block fields surfaced in the strip under the Party combo.
        [ObservableProperty] private string? _buyerName;
        [ObservableProperty] private string? _buyerAddress;
        [ObservableProperty] private string? _buyerGstin;
        [ObservableProperty] private string? _buyerState;

        // Running totals rendered in the action bar.
        [ObservableProperty] private decimal _totalDebit;
        [ObservableProperty] private decimal _totalCredit;

        // Difference between the Dr and Cr sides.
        [ObservableProperty] private decimal _difference;

        // Negative Difference = DR excess → render DR + value; positive = CR excess → render CR + value.
        [ObservableProperty] private bool _hasDifference;

        [ObservableProperty] private bool _isBalanced = true;

        [ObservableProperty] private decimal _totalQuantity;

        // Item Invoice summary fields.
        [ObservableProperty] private int _itemCount;
        [ObservableProperty] private bool _isItemInvoiceMode;
        [ObservableProperty] private bool _isInventoryOnlyMode;

        // Manufacturing mode flag: these vouchers are pure inventory moves, no monetary value flows.
        [ObservableProperty] private bool _isManufacturingMode;
        [ObservableProperty] private BranoRel.Application.Features.Inventory.Dtos.StockItemDto? _selectedManufacturedItem;

        // Display-friendly item label for the Production orientation area (avoids a converter).
        public string ProdSelectedItemName => SelectedManufacturedItem?.Name ?? "";
        public string ProdSelectedItemUnit => SelectedManufacturedItem?.Unit?.Symbol ?? "";

        // Manual numbering: the voucher number is typed by the user instead of being pre-filled.
        [ObservableProperty] private bool _isManualNumbering;

        [ObservableProperty] private string? _numberingHint;
        [ObservableProperty] private bool _approvalRequired;

        // Account-only layout flag.
        [ObservableProperty] private bool _isSingleAccountMode;

        // Account-only mode (Payment, Receipt, Journal) — the dedicated single column's "current"
        // amount. Unlike <see cref="Difference"/> this never sums per-row balanced amounts.
        [ObservableProperty] private decimal _singleAccountTotal;
        [ObservableProperty] private decimal _itemsSubtotal;

        // Tax, round-off and grand totals of the voucher.
        [ObservableProperty] private decimal _taxTotal;
        [ObservableProperty] private decimal _roundOffAmount;
        [ObservableProperty] private decimal _grandTotal;

        [ObservableProperty] private bool _noVoucherTypes;

        /// Currently-focused row in the items grid.
        [ObservableProperty] private VoucherItemLineModel? _selectedItemLine = new();

        /// Column-show flags pushed into each new row so the per-row column visibility
        /// sees the value at row-construction time.
        [ObservableProperty] private bool _showItemUnitColumn;
        [ObservableProperty] private bool _showItemDiscountColumns;

        public bool ShowUnitColumn             => ShowItemUnitColumn;
        public bool ShowDiscountColumns        => ShowItemDiscountColumns;
        /// <summary>
        /// The amount column beside Particulars is hidden for production, stock adjustment,
        /// purchase and purchase-order vouchers.
        /// </summary>
        public bool ShowAmountColumnBehindParticulars => VoucherType != VoucherType.Production && VoucherType != VoucherType.StockAdjustment && VoucherType != VoucherType.Purchase && VoucherType != VoucherType.PurchaseOrder;
        public bool ShowQtyCaption             => VoucherType != VoucherType.Production;
        public bool ShowRateCaption            => VoucherType != VoucherType.Production;
        public bool ShowBatchFields            { get; private set; } = true;
        public bool ShowHsnCode                { get; private set; } = false;
        public bool ShowReceiptStatus          { get; private set; } = false;
        public bool ShowWeighment              { get; private set; } = false;
        public bool ShowTransportMode          { get; private set; } = false;
        public bool ShowEwayBillNumber         { get; private set; } = false;
        public bool ShowAmountCaption          => VoucherType != VoucherType.Presales && VoucherType != VoucherType.StockTransfer && VoucherType != VoucherType.PurchaseOrder && VoucherType != VoucherType.DebitNote && VoucherType != VoucherType.PaySplit;
        public bool IsSingleAccountMode_       => IsSingleAccountMode;

        public bool IsProdConsumeSide => VoucherType == VoucherType.Production && SelectedManufacturedItem != null;

        /// <summary>
        /// Difference is negated for the Dr side so the amount is displayed as a positive value.
        /// Both strings are empty while HasDifference is false.
        /// </summary>
        public string FormattedDifferenceDr  => HasDifference && Difference < 0m
                                                ? FormatBalanceLine(-Difference) : string.Empty;
        public string FormattedDifferenceCr  => HasDifference && Difference > 0m
                                                ? FormatBalanceLine(Difference) : string.Empty;
        /// <summary>
        /// Unlike the Dr/Cr lines, this keeps the sign of Difference and is formatted even when the
        /// voucher is balanced.
        /// </summary>
        public string FormattedDifferenceAbs => FormatBalanceLine(Difference);

        // Never null: falls back to defaults when no company record is loaded.
        private static CompanyInfo CompanyInfo => SessionState.CoalesceCompanyInfo(AA.Current as App);

        /// Formats an amount for the difference line.
        private static string FormatBalanceLine(decimal value)
            => value.ToString("N2");

        /// <summary>
        /// This defaults to Sales only, so the picker always has at least one entry before the real
        /// choices are assigned.
        /// </summary>
        public IReadOnlyList<VoucherType> VoucherTypeChoices { get; private set; } = new[] { VoucherType.Sales };

        /// Voucher types whose ItemsLedger is scoped to the chosen Party.
        private static bool IsPartyScopedItemsLedger(VoucherType t) =>
            t == VoucherType.Purchase ||
            t == VoucherType.PurchaseOrder ||
            t == VoucherType.CreditNote ||
            t == VoucherType.DebitNote;

        private Task OnPartyLedgerChangedAsync(LedgerDto? party)
        {
            // Mirror the party's buyer block so the strip refreshes.
            BuyerName    = party?.Name;
            BuyerAddress = party?.Address;
            // The GSTIN strip is filled from the ledger's Pan field and the state strip from its
            // Country field. A null party clears all four fields.
            BuyerGstin   = party?.Pan;
            BuyerState   = party?.Country;

            return Task.CompletedTask;
        }

        private ObservableCollection<LedgerDto>? _cachedItemsLedgers;

        private async Task PopulatePartyPickerAsync()
        {
            // Hand the full ItemsLedger set to the party picker.
            var all = await ApiClients.ItemsLedgers.GetAllAsync();
            // A null response becomes an empty collection, so the cache is never null once this
            // method has run.
            _cachedItemsLedgers = new ObservableCollection<LedgerDto>(all ?? new List<LedgerDto>());

            // Picker listeners are notified only after the cache is replaced, so any handler that
            // reads it sees the new list.
            RaisePartyPicker();
        }

        // Party picker populates ALL ItemsLedgers.
        private void RaisePartyPicker()
        {
            VoucherEntryEvents.RaisePartyPickerRefreshed();
        }

        // Navigate override shared through VoucherEntryEvents.
        public ICommand? NavigateOverride
        {
            // The value is held in VoucherEntryEvents rather than on this instance, so every
            // reader of that shared slot sees the same override.
            get => VoucherEntryEvents.NavigateOverride;
            set => VoucherEntryEvents.SetNavigateOverride(value);
        }

        // ───────────────────────── Save result ─────────────────────────

        public VoucherMasterResult? SaveResult { get; private set; }
        public bool WasSaved { get; private set; }
        // Set after a successful post; also settable from outside, hence the non-private setter.
        public bool IsSaved { get; set; }

        public event Action? ExitRequested;
    }
}
