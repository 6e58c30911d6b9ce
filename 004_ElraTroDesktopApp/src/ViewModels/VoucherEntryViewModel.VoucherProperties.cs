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
        public string ProdSelectedItemUnit => SelectedManufacturedItem?.UnitSymbol ?? "";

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

        public bool ShowBatchFields            { get; private set; } = true;
        public bool ShowHsnCode                { get; private set; } = false;
        public bool ShowReceiptStatus          { get; private set; } = false;
        public bool ShowWeighment              { get; private set; } = false;
        public bool ShowTransportMode          { get; private set; } = false;
        public bool ShowEwayBillNumber         { get; private set; } = false;
        public bool IsSingleAccountMode_       => IsSingleAccountMode;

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

        /// Formats an amount for the difference line.
        private static string FormatBalanceLine(decimal value)
            => value.ToString("N2");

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

        // ───────────────────────── Save result ─────────────────────────

        public bool WasSaved { get; private set; }
        // Set after a successful post; also settable from outside, hence the non-private setter.
        public bool IsSaved { get; set; }

        public event Action? ExitRequested;
    }
}
