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

        /// <summary>
        /// The handler is fire-and-forget. The async method completes synchronously, so the buyer
        /// fields are updated before the setter returns.
        /// </summary>
        partial void OnSelectedPartyLedgerChanged(LedgerDto? value) => _ = OnPartyLedgerChangedAsync(value);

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
        /// <summary>
        /// The Dr/Cr display state is derived from Difference and is refreshed on every change. The
        /// sign decides the side: -25.50 shows "25.50" under Dr, and +25.50 shows it under Cr.
        /// </summary>
        partial void OnDifferenceChanged(decimal value) => RefreshBalanceState();

        // Negative Difference = DR excess → render DR + value; positive = CR excess → render CR + value.
        [ObservableProperty] private bool _hasDifference;

        [ObservableProperty] private bool _isBalanced = true;

        [ObservableProperty] private decimal _totalQuantity;

        // Item Invoice summary fields.
        [ObservableProperty] private int _itemCount;
        [ObservableProperty] private bool _isItemInvoiceMode;
        /// <summary>
        /// Each mode flag changes which lines count toward the totals, so toggling any of them
        /// recomputes the totals right away.
        /// </summary>
        partial void OnIsItemInvoiceModeChanged(bool value) => RecalculateTotals();
        [ObservableProperty] private bool _isInventoryOnlyMode;
        partial void OnIsInventoryOnlyModeChanged(bool value) => RecalculateTotals();

        // Manufacturing mode flag: these vouchers are pure inventory moves, no monetary value flows.
        [ObservableProperty] private bool _isManufacturingMode;
        partial void OnIsManufacturingModeChanged(bool value) => RecalculateTotals();
        [ObservableProperty] private BranoRel.Application.Features.Inventory.Dtos.StockItemDto? _selectedManufacturedItem;
        partial void OnSelectedManufacturedItemChanged(BranoRel.Application.Features.Inventory.Dtos.StockItemDto? value)
        {
            // When user picks an item header on Production, push the picked item into every
            // Consume row that has no explicit Item set. If there are no Consume rows yet,
            // auto-add a signed row so the user sees something to edit.
            if (VoucherType == VoucherType.Production && value != null)
            {
                // Consume rows are the rows flagged NegativeQuantity; only these receive the
                // picked item header, and output rows are left alone.
                var consumeRows = Items.Where(r => r.NegativeQuantity).ToList();
                if (consumeRows.Count == 0)
                {
                    // A new row copies the first existing row's defaults so the column-visibility
                    // flags match the rows already shown. With an empty grid it is built from the
                    // screen's current Show* flags instead.
                    var sample = Items.FirstOrDefault();
                    VoucherItemLineModel row;
                    if (sample != null)
                        row = sample.GetDefaults();
                    else
                        row = new VoucherItemLineModel
                        {
                            ShowItemUnit = ShowUnitColumn, ShowItemDiscount = ShowDiscountColumns,
                            ShowBatchFields = ShowBatchFields, ShowHsnCode = ShowHsnCode,
                            ShowReceiptStatus = ShowReceiptStatus, ShowWeighment = ShowWeighment,
                            ShowTransportMode = ShowTransportMode, ShowEwayBillNumber = ShowEwayBillNumber,
                        };
                    // The copied defaults may carry another item, so the identity is cleared
                    // before the row is added. This keeps the ItemID == 0 test below true for the
                    // new row.
                    row.NegativeQuantity = true;
                    row.ItemName = null;
                    row.ItemID = 0;
                    // An empty item object is set so the row.Item?.ID == 0 check matches. With a
                    // null Item the comparison is false and the row would be skipped.
                    row.Item = new BranoRel.Application.Dtos.Inventory.StockItemDto();
                    Items.Add(row);
                    // The newly added row becomes the only target, so it receives the picked item
                    // at once.
                    consumeRows = new List<VoucherItemLineModel> { row };
                }
                foreach (var row in consumeRows)
                {
                    // Only rows with no item chosen are filled. A row the user already set keeps
                    // its item, so picking a different header item later does not overwrite it.
                    if (row.ItemID == 0 && row.Item?.ID == 0)
                    {
                        row.ItemName = value.Name;
                        row.ItemID = value.ID;
                        row.ItemCode = value.Code;
                        if (row.Item != null)
                        {
                            row.Item.ID = value.ID;
                            row.Item.Name = value.Name;
                            row.Item.Code = value.Code;
                            row.Item.CtlUnitsID = value.CtlUnitsID;
                            // A fresh UnitDto is built from the picked item's unit fields because
                            // the row's item uses a different DTO type. This line assumes
                            // value.Unit is non-null.
                            row.Item.Unit = new BranoRel.Application.Dtos.Inventory.UnitDto
                            {
                                CtlID = value.Unit.CtlID,
                                Symbol = value.Unit.Symbol,
                                PrimaryUnit = value.Unit.PrimaryUnit,
                            };
                        }
                    }
                }
            }
            // The two display properties are computed from SelectedManufacturedItem, so they must
            // be raised by hand whenever it changes. This also happens when the voucher type is
            // not Production or the value is null.
            OnPropertyChanged(nameof(ProdSelectedItemName));
            OnPropertyChanged(nameof(ProdSelectedItemUnit));
        }

        // Display-friendly item label for the Production orientation area (avoids a converter).
        public string ProdSelectedItemName => SelectedManufacturedItem?.Name ?? "";
        public string ProdSelectedItemUnit => SelectedManufacturedItem?.Unit?.Symbol ?? "";

        // Output quantity of the manufactured item.
        [ObservableProperty] private decimal _manufacturingOutputQuantity = 1m;
        /// <summary>
        /// The output quantity feeds the production totals, so changing it forces a recalculation.
        /// </summary>
        partial void OnManufacturingOutputQuantityChanged(decimal value) => RecalculateTotals();

        // Manual numbering: the voucher number is typed by the user instead of being pre-filled.
        [ObservableProperty] private bool _isManualNumbering;
        partial void OnIsManualNumberingChanged(bool value) => RecalculateTotals();

        // Caption shown for the narration field.
        [ObservableProperty] private string _narrationCaption = "Narration";

        [ObservableProperty] private string? _numberingHint;
        [ObservableProperty] private bool _approvalRequired;

        // Account-only layout flag.
        [ObservableProperty] private bool _isSingleAccountMode;

        // Captions for the account and particulars columns. Never null after construction.
        [ObservableProperty] private string _accountLabel = "Account";
        [ObservableProperty] private string _particularsLabel = "Particulars";

        // Account-only mode (Payment, Receipt, Journal) — the dedicated single column's "current"
        // amount. Unlike <see cref="Difference"/> this never sums per-row balanced amounts.
        [ObservableProperty] private decimal _singleAccountTotal;

        // Label overrides used by the Item grid header across modes.
        // ItemsSubtotal feeds the "Total :" row under the grid.
        [ObservableProperty] private string _itemLedgerLabel = "Item";
        [ObservableProperty] private string _partyLabel = "Party";
        [ObservableProperty] private decimal _itemsSubtotal;

        // Tax, round-off and grand totals of the voucher.
        [ObservableProperty] private decimal _taxTotal;
        [ObservableProperty] private decimal _roundOffAmount;
        [ObservableProperty] private decimal _grandTotal;
        /// <summary>
        /// Mass-discount state depends on the grand total and is refreshed whenever the grand total
        /// changes.
        /// </summary>
        partial void OnGrandTotalChanged(decimal value) => RefreshMassDiscountState();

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

        // Only prompt for the discard path.
        public bool HasUnsavedChanges =>
            UnsavedChangesIntent == UnsavedChangesIntent.DiscardForF1;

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
