using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BranoRel.Application.Features.Inventory.Dtos;
using ElraTro.Desktop.Core;
using ElraTro.Licensing;
using Microsoft.Extensions.DependencyInjection;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>Tally.ERP 9-style POS Billing.</summary>
public partial class PosBillingViewModel : ViewModelBase, IKeyboardScreen, IUnsavedChanges, ElraTro.Desktop.App.Controls.ISpotAlterHost
{
    [ObservableProperty] private decimal _roundOff;
    [ObservableProperty] private decimal _netPayable;
    [ObservableProperty] private decimal _totalQuantity;

    // Payment / tender (the green ENTER PAYMENT DETAILS box) — entered up front, before Accept.
    // For each method the amount box and its reference/approval box sit side by side.
    // Cash stays the odd one out — it has no reference.
    [ObservableProperty] private bool _isTenderDialogOpen;
    /// <summary>
    /// Card, UPI and Cheque each pair an amount with a reference string that starts empty rather
    /// than null, so binding to the reference box never sees null.
    /// </summary>
    [ObservableProperty] private decimal _tenderCard;
    [ObservableProperty] private decimal _tenderUpi;
    [ObservableProperty] private decimal _tenderCash;
    [ObservableProperty] private decimal _tenderCheque;
    [ObservableProperty] private decimal _tenderCoupon;
    [ObservableProperty] private decimal _tenderCredit;
    /// <summary>
    /// Cash received can be more than the cash tender; ChangeReturn is kept as its own field so the
    /// change due can be shown next to it.
    /// </summary>
    [ObservableProperty] private decimal _cashGiven;          // cash received, entered on the green panel
    [ObservableProperty] private decimal _changeReturn;
    /// <summary>
    /// This is nullable yet starts as an empty string, so both null and empty have to be treated as
    /// "no error".
    /// </summary>
    [ObservableProperty] private string? _tenderError = "";

    // Full-width picker modal opened by F4 over (or beside) the Ledger column.
    [ObservableProperty] private bool _isLookupOpen;
    /// <summary>The stock item chosen in the modal.</summary>
    [ObservableProperty] private StockItemDto? _selectedLookupItem;

    /// <summary>Put On Hold modal overlay (TallyPrime's <c>Hold</c> action).</summary>
    [ObservableProperty] private bool _isHeldOpen;

    /// <summary>Counter settings modal overlay (TallyPrime's <c>Counter Set</c> action).</summary>
    [ObservableProperty] private bool _isSettingsOpen;

    /// <summary>POS help / how-to modal overlay (TallyPrime's <c>Help</c> action).</summary>
    [ObservableProperty] private bool _isHelpOpen;

    /// <summary>Sales vs Credit — the two voucher types the register runs on.</summary>
    [ObservableProperty] private VoucherTypeChoice _selectedVoucherType;

    /// <summary>
    /// There is one ledger per payment method, so a new tender field needs both its own
    /// LedgerChoice and its own amount property.
    /// </summary>
    [ObservableProperty] private LedgerChoice _salesLedger;
    [ObservableProperty] private LedgerChoice _taxLedger;                // GST Tax / Output
    [ObservableProperty] private LedgerChoice _cashLedger;
    [ObservableProperty] private LedgerChoice _cardLedger;
    [ObservableProperty] private LedgerChoice _upiLedger;
    [ObservableProperty] private LedgerChoice _chequeLedger;
    [ObservableProperty] private LedgerChoice _exchangeLedger;
    [ObservableProperty] private LedgerChoice _couponLedger;
    [ObservableProperty] private LedgerChoice _partyLedger;
    /// <summary>
    /// IsError tells whether StatusMessage is an error or ordinary status text, so the two should
    /// be set together.
    /// </summary>
    [ObservableProperty] private bool _isError;
}
