using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.Client.Models;
using ElraTro.Desktop.Client.Services;
using ElraTro.Desktop.App.Views;
using ElraTro.Desktop.Core;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Domain.Entities;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using System.Text.Json;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace ElraTro.Desktop.App.ViewModels;

public partial class VoucherEntryViewModel : ViewModelBase, IKeyboardScreen, IUnsavedChanges, ISpotAlterHost
{

    /// <summary>
    /// Generates ShowColBaseRate.
    /// </summary>
    [ObservableProperty]
    private bool _showColBaseRate;

    /// <summary>
    /// Unlike its neighbours this name has no "Col", so the generated property is
    /// ShowInclusiveRate, and bindings must use that exact name.
    /// </summary>
    [ObservableProperty]
    private bool _showInclusiveRate;

    /// <summary>
    /// Generates ShowColDpPrice.
    /// </summary>
    [ObservableProperty]
    private bool _showColDpPrice;

    /// <summary>
    /// Generates ShowColDiscountValue.
    /// </summary>
    [ObservableProperty]
    private bool _showColDiscountValue;

    /// <summary>
    /// Generates ShowColNetAmount.
    /// </summary>
    [ObservableProperty]
    private bool _showColNetAmount;

    /// <summary>
    /// Generates ShowColStock.
    /// </summary>
    [ObservableProperty]
    private bool _showColStock;

    /// <summary>
    /// Generates ShowColHsn.
    /// </summary>
    [ObservableProperty]
    private bool _showColHsn;

    /// <summary>
    /// Generates ShowColNarration, the last flag in this region.
    /// </summary>
    [ObservableProperty]
    private bool _showColNarration;

    /// <summary>True when the QuickAdd box has ≥1 match shown; drives the popup open state.</summary>
    [ObservableProperty]
    private bool _hasQuickSuggestions;

    /// <summary>The currently-highlighted suggestion in the dropdown (Up/Down navigation).</summary>
    [ObservableProperty]
    private BranoRel.Application.Features.Inventory.Dtos.StockItemDto? _selectedQuickSuggestion;

    /// <summary>
    /// Quantity used by the quick-add scanner flow.
    /// </summary>
    [ObservableProperty]
    private int _quickItemScanQty = 1;

    /// <summary>
    /// Status message surfaced after a quick-add scan attempt. Empty hides the
    /// inline status under the QUICK ITEM toolbar.
    /// </summary>
    [ObservableProperty]
    private string? _quickAddMessage;

    /// <summary>
    /// <c>true</c> if the message represents an error (red), <c>false</c> if it
    /// represents a success / info state (green). Ignored when
    /// <see cref="QuickAddMessage"/> is empty.
    /// </summary>
    [ObservableProperty]
    private bool _quickAddIsError;

    /// <summary>
    /// Date the voucher applies to; shown read-only next to the posting date.
    /// </summary>
    [ObservableProperty]
    private DateTimeOffset? _applicableDate;

    /// <summary>
    /// True when the voucher is shown as a reversing journal; drives a highlighted banner.
    /// </summary>
    [ObservableProperty]
    private bool _isReversingJournal;

    /// <summary>
    /// True whenever the in-voucher ledger grid should be visible.
    /// </summary>
    [ObservableProperty]
    private bool _showLedgerGrid = true;

    /// <summary>
    /// Whether the Accounting Lines panel is expanded.
    /// </summary>
    [ObservableProperty]
    private bool _accountingExpanded = true;

    /// <summary>
    /// Placeholder / tooltip text for the item grid's TAX column.
    /// Empty when no tax components are configured for the company.
    /// </summary>
    [ObservableProperty]
    private string? _taxHint = string.Empty;

    /// <summary>
    /// Company-setup inline warning shown at the top of VoucherEntry — e.g.
    /// "No parties configured" or "GST components missing". Empty when setup is
    /// complete.
    /// </summary>
    [ObservableProperty]
    private string? _setupWarning = string.Empty;

    /// <summary>True while the in-page Exit / Close confirm overlay is up.</summary>
    [ObservableProperty]
    private bool _isExitConfirmOpen;

    /// <summary>True while the HELD BILLS popout window is open.</summary>
    [ObservableProperty]
    private bool _isHeldBillsOpen;

    /// <summary>
    /// Bill reference of the voucher; empty for manual entry without a reference.
    /// </summary>
    [ObservableProperty]
    private string? _billReference;

    /// <summary>
    /// Payment-due date for the bill.
    /// </summary>
    [ObservableProperty]
    private DateTimeOffset? _dueDate;

    /// <summary>
    /// Live party-balance summary surfaced next to the Bill To dropdown.
    /// Empty when party is unset. Sign convention:
    /// "Rs. 12,500 (Dr)" = customer owes; "Rs. 3,200 (Cr)" = customer in credit.
    /// </summary>
    [ObservableProperty]
    private string? _partyBalanceText = string.Empty;

    /// <summary>
    /// Inline credit-limit warning. Empty when within limit, no limit set, or
    /// state unknown.
    /// </summary>
    [ObservableProperty]
    private string? _creditLimitWarning = string.Empty;

    /// <summary>
    /// Drives the visibility of the party detail buttons in the toolbar.
    /// </summary>
    [ObservableProperty]
    private bool _showPartyDetails;
}
