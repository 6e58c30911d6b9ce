/*
 * Holds this part of the voucher entry view model's bindable state: the spot-alter busy flag, the
 * sync-centre import panel, the tender popup, the last-bill summary, the approval notice, the
 * branch owner and edit mode. A change to edit mode also re-raises the properties derived from it
 * and refreshes the tender mode.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.Client.Models;
using BranoRel.Application.Features.Companies.Dtos;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Application.Features.Users.Dtos;
using BranoRel.Application.Features.Vouchers.Dtos;

namespace ElraTro.Desktop.App.ViewModels;

public partial class VoucherEntryViewModel : ViewModelBase, IKeyboardScreen, IUnsavedChanges, ISpotAlterHost
{
    /// <summary>True while a spot-alter add/remove is in flight — disables the Modifiy S.Alter buttons to prevent double-clicks.</summary>
    [ObservableProperty] private bool _spotBusy;

    // ── SYNCCENTRE import panel ──
    [ObservableProperty] private bool _isSyncCentreImportOpen;
    [ObservableProperty] private SyncInboxRow? _selectedStagedSyncVoucher;
    [ObservableProperty] private bool _hasStagedSyncVouchers;

    // ── TENDER / COUPON POPUP ──
    [ObservableProperty] private bool _isTenderOpen;
    /// <summary>
    /// Tender amounts are decimals, so currency sums stay exact in base ten. Card, UPI, cheque and
    /// coupon amounts each pair with a ledger field below.
    /// </summary>
    [ObservableProperty] private decimal _tenderBill;
    [ObservableProperty] private decimal _tenderCard;
    [ObservableProperty] private decimal _tenderUpi;
    [ObservableProperty] private decimal _tenderCashGiven;
    [ObservableProperty] private decimal _tenderCashDue;
    [ObservableProperty] private decimal _tenderChange;
    [ObservableProperty] private string? _tenderError;
    [ObservableProperty] private LedgerDto? _tenderCardLedger;
    [ObservableProperty] private LedgerDto? _tenderUpiLedger;
    [ObservableProperty] private decimal _tenderCheque;
    [ObservableProperty] private LedgerDto? _tenderChequeLedger;
    [ObservableProperty] private decimal _tenderCoupon;
    [ObservableProperty] private LedgerDto? _tenderCouponLedger;

    [ObservableProperty] private bool _hasLastBillSummary;
    [ObservableProperty] private string _lastBillSummaryNumber = "";
    [ObservableProperty] private decimal _lastBillSummaryAmount;

    // Modification approval (legacy MDISALE.valdata == "Need to Authorised").
    // Shown as a red notice in the voucher header when the loaded bill needs sign-off.
    [ObservableProperty] private bool _editNeedsApproval;
    /// <summary>
    /// Setting the owner also raises change notices for HasBranchOwner and BranchOwnerText, since
    /// both are computed from it and bindings would otherwise show stale values.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasBranchOwner), nameof(BranchOwnerText))]
    private string _branchOwner;

    [ObservableProperty] private bool _isEditMode;

    /// <summary>
    /// This hook runs only when IsEditMode actually changes. The two dependent properties raise no
    /// notice of their own, so they are re-raised here.
    /// </summary>
    partial void OnIsEditModeChanged(bool value)
    {
        OnPropertyChanged(nameof(CanEditVoucherNumber));
        OnPropertyChanged(nameof(ShowReturnFromBill));
        RaiseTenderMode();
    }

    /// <summary>
    /// A null, empty or whitespace-only owner counts as none, so "  " yields false.
    /// </summary>
    public bool HasBranchOwner => !string.IsNullOrWhiteSpace(BranchOwner);
}
