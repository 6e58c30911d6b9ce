/*
 * Fields and constants of the voucher editor shared by the other partial pieces of
 * VoucherEntryViewModel: the client, settings store and optional working-date service, the
 * bindable messages and flags, and private remembered values. Held bills are stored per company
 * under a key built from the company id.
 */
using Avalonia.Controls.Templates;
using CommunityToolkit.Mvvm.ComponentModel;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Session;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.Companies.Dtos;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Enums;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// The editor's own state: its services, the messages it shows, and the flags and remembered
/// values the other pieces of the view model share.
/// </summary>
public partial class VoucherEntryViewModel
{
    /// <summary>At most this many bills are kept on hold per company.</summary>
    private const int MaxHeldBills = 20;
    /// <summary>
    /// Names for the manufacturing loss switch and its percent.
    /// </summary>
    private const string LossEnabledKey = "ManufacturingLossEnabled";
    private const string LossPercentKey = "ManufacturingLossPercent";
    /// <summary>Columns of the item grid (the column map covers every one of them).</summary>
    private const int ItemGridColumnCount = 19;

    /// <summary>
    /// May be null, so any use of the working-date service has to allow for it being absent.
    /// </summary>
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;
    private readonly IWorkingDateService? _workingDate;

    /// <summary>
    /// Each ObservableProperty field gets a generated public property that raises change
    /// notification, which is what the view binds to.
    /// </summary>
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _validationWarning;
    [ObservableProperty] private string? _flashMessage;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private Guid? _editingVoucherId;
    [ObservableProperty] private bool _highlightMissingParty;
    [ObservableProperty] private bool _highlightMissingItemLedger;
    [ObservableProperty] private bool _highlightMissingAccount;

    /// <summary>
    /// The fields from here down are plain fields: changing them raises no notification, so
    /// anything the view must show has to reach it through an observable property.
    /// </summary>
    private LedgerDto? _accountLedger;
    private LedgerDto? _itemLedger;
    private LedgerDto? _taxLedger;
    private BillListViewModel? _billList;
    private EComplianceViewModel? _compliance;
    private InvoiceEditApprovalViewModel? _editApproval;
    private CompanyDto? _complianceCompany;
    private Guid _complianceCompanyId;
    private VoucherDto? _lastSavedVoucher;
    private MasterSnapshot? _appliedSnapshot;
    private object? _spotTarget;
    private VoucherCategory? _choicesFor;
    private VoucherCategory? _shownCategory;
    private string? _companyState;
    private string? _cleanSignature;
    private string? _loadedSyncInboxReference;
    private Guid? _loadedSyncInboxId;
    private Guid? _printPromptVoucherId;
    private Guid? _autoSwitchedTypeId;
    /// <summary>
    /// Nullable here, so each can also hold no value, apart from zero or false.
    /// </summary>
    private decimal? _partyBalanceDr;
    private bool? _lossEnabled;
    private decimal? _lossPercent;
    private decimal _editReceived;
    private int _updatesSaved;
    private int _lastBillRefresh;
    private int _slabRequest;
    /// <summary>
    /// Plain flags; since the class is partial, every piece reads and sets these same fields.
    /// </summary>
    private bool _suspendSync;
    private bool _loadingColumnSettings;
    private bool _taxAuto;
    private bool _statutoryNeedsTransport;
    private bool _statutoryNeedsParty;
    private bool _editReceivedKnown;
    private bool _editPaymentLoaded;
    private bool _userTouched;
    private bool _tenderReady;
    private bool _tenderSlotsHooked;
    private bool _mfgSuspend;
    private bool _mfgHooked;
    private bool _saveNeedsBillDetails;
    private bool _mastersReady;
    private bool _invoiceRebuilt;
    private bool _stockReady;
    private IDataTemplate? _itemSearchTemplate;
    private IDataTemplate? _itemSearchHeader;
    private IDataTemplate? _itemSuggestionTemplate;

    /// <summary>Held bills are kept per company.</summary>
    private string HeldBillsKey() => $"HeldBills:{GetCompanyId()}";
}
