using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;
using ElraTro.Desktop.Core.Masters;
using BranoRel.Application.Features.AccountGroups.Dtos;
using BranoRel.Application.Features.Companies.Dtos;
using BranoRel.Application.Features.CustomerSharing;
using BranoRel.Application.Features.EntryAlerts;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Application.Features.Notifications.Dtos;
using ElraTro.Desktop.App.Views;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>Настройки активной компании: просмотр и изменение профиля.</summary>
public partial class CompanySettingsViewModel : ViewModelBase, IKeyboardScreen
{
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;
    private CompanyDto? _loaded;

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private int _selectedTab;

    // --- Коммерческие поля ---
    [ObservableProperty] private string? _mailingName;
    [ObservableProperty] private string? _address;
    [ObservableProperty] private string? _state;
    [ObservableProperty] private string? _country;
    [ObservableProperty] private string? _pinCode;
    [ObservableProperty] private string? _phoneNumber;
    [ObservableProperty] private string? _email;
    [ObservableProperty] private string? _gstin;
    [ObservableProperty] private string? _pan;
    [ObservableProperty] private string? _tan;
    [ObservableProperty] private string? _cin;
    [ObservableProperty] private string? _gstinNote;
    private bool _filling;

    [ObservableProperty] private LedgerDto? _selectedBankLedger;
    [ObservableProperty] private string? _bankLedgerNote;
    private bool _choosingBankLedger;

    private Guid BankCompanyId => _loaded?.Id ?? _settings.Get<Guid?>("ActiveCompanyId", null) ?? Guid.Empty;

    /// <summary>Реквизиты, показанные в полях формы (для подбора и создания банковского счёта).</summary>
    private BankDetails ShownBankDetails => new(BankName, BankAccountNumber, BankIfsc, BankBranch);

    private static BankDetails DetailsOf(LedgerDto l)
        => new(l.BankName, l.BankAccountNumber, l.BankIfsc, l.BankBranch);

    private async Task LoadBankLedgersAsync()
    {
        var companyId = BankCompanyId;
        if (companyId == Guid.Empty)
        {
            return;
        }
        try
        {
            var ledgers = (await _client.Ledgers.GetAllAsync(companyId, 1, 100000)).Items;
            var groups = (await _client.AccountGroups.GetAllAsync(companyId)).ToList();
            var banks = ledgers.Where(l => l.IsActive && LedgerKindRules.FromChain(
                LedgerKindRules.Chain<AccountGroupDto>(l.AccountGroupId, groups, g => g.Id,
                    g => g.ParentGroupId, g => g.Name), false) == LedgerKind.Bank)
                .OrderBy(l => l.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            BankLedgers.Clear();
            foreach (var b in banks)
            {
                BankLedgers.Add(b);
            }
            _choosingBankLedger = true;
            try
            {
                SelectedBankLedger = BankDetailsFill.Matching(BankLedgers, DetailsOf, ShownBankDetails);
            }
            finally
            {
                _choosingBankLedger = false;
            }
            BankLedgerNote = BankLedgers.Count == 0
                ? "No bank ledger yet - \"+ New bank ledger\" makes one under Bank Accounts with these details."
                : null;
        }
        catch (Exception ex)
        {
            BankLedgerNote = "Bank ledgers could not be loaded: " + ErpApi.Friendly(ex);
        }
    }

    [RelayCommand]
    public async Task NewBankLedger()
    {
        if (BankCompanyId == Guid.Empty)
        {
            return;
        }
        try
        {
            if (await QuickMasterWindow.CreateBankLedgerAsync(ShownBankDetails) is { } ledger)
            {
                if (BankLedgers.All(l => l.Id != ledger.Id))
                {
                    BankLedgers.Add(ledger);
                }
                SelectedBankLedger = null;
                SelectedBankLedger = ledger;
            }
        }
        catch (Exception ex)
        {
            BankLedgerNote = "Could not open the ledger form: " + ErpApi.Friendly(ex);
        }
    }

    [RelayCommand]
    public async Task AlterBankLedger()
    {
        if (SelectedBankLedger is not { } ledger)
        {
            BankLedgerNote = "Choose a bank ledger first.";
            return;
        }
        try
        {
            if (await QuickMasterWindow.AlterLedgerAsync(ledger.Id, ledger.Name) is { } saved)
            {
                VoucherEntryViewModel.ReplaceById(BankLedgers, saved);
                SelectedBankLedger = null;
                SelectedBankLedger = BankLedgers.FirstOrDefault(l => l.Id == saved.Id);
            }
        }
        catch (Exception ex)
        {
            BankLedgerNote = "Could not open the ledger form: " + ErpApi.Friendly(ex);
        }
    }

    [ObservableProperty] private DateTimeOffset? _booksBeginningFrom;
    [ObservableProperty] private DateTimeOffset? _currentFinancialYearFrom;

    // --- Функции ---
    [ObservableProperty] private bool _isGstEnabled;
    [ObservableProperty] private bool _isTdsEnabled;
    [ObservableProperty] private bool _isTcsEnabled;
    [ObservableProperty] private bool _isPayrollEnabled;
    [ObservableProperty] private bool _isCostCentresEnabled;
    [ObservableProperty] private bool _isBatchTrackingEnabled;
    [ObservableProperty] private bool _isMultiCurrencyEnabled;
    [ObservableProperty] private bool _isEInvoiceApplicable;
    [ObservableProperty] private bool _isEWayBillApplicable;
    [ObservableProperty] private bool _requireDispatchDetailsBeforeSave;

    // --- E-фактура / E-Way Bill ---
    [ObservableProperty] private string? _gspProviderName;
    [ObservableProperty] private string? _eInvoiceUsername;
    [ObservableProperty] private string? _eWayBillUsername;
    [ObservableProperty] private string? _gstrPortalUsername;
    [ObservableProperty] private GstFilingEnvironment _gstFilingEnvironment;
    [ObservableProperty] private string? _newGspApiKey;
    [ObservableProperty] private string? _newGspApiSecret;
    [ObservableProperty] private string? _newEInvoicePassword;
    [ObservableProperty] private string? _newEWayBillPassword;
    [ObservableProperty] private string? _gspApiKeyMasked;
    [ObservableProperty] private string? _gspApiSecretMasked;
    [ObservableProperty] private string? _eInvoicePasswordMasked;
    [ObservableProperty] private string? _eWayBillPasswordMasked;

    // --- Банковские реквизиты ---
    [ObservableProperty] private string? _bankName;
    [ObservableProperty] private string? _bankAccountNumber;
    [ObservableProperty] private string? _bankIfsc;
    [ObservableProperty] private string? _bankBranch;
    [ObservableProperty] private string? _upiId;
    [ObservableProperty] private string? _upiPayeeName;

    // --- Уведомления: SMS + WhatsApp Business ---
    [ObservableProperty] private string? _smsProviderName;
    [ObservableProperty] private string? _smsSenderId;
    [ObservableProperty] private bool _whatsappNotificationsEnabled;
    [ObservableProperty] private bool _restrictSaleBelowDpPrice;
    [ObservableProperty] private bool _restrictSaleOnInsufficientStock;

    // --- Shifts & EOD ---
    [ObservableProperty] private bool _enableCashierShiftAndDayClose;
    private CustomerSharingSettingsDto? _loadedSharing;

    // ═══ Stock Costing / Valuation Method ═══════════════════════════════════
    [ObservableProperty] private CostingChoice _selectedCosting;
    private StockCostingMethod? _loadedCosting;

    // ═══ Do Not Edit After Invoice Approval ═════════════════════════════════
    [ObservableProperty] private EditApprovalChoice _editApproval;
    private InvoiceEditApprovalMode? _loadedEditApproval;
    [ObservableProperty] private decimal _purchaseRateAlertPercent;
    [ObservableProperty] private bool _purchaseCheaperElsewhere;
    [ObservableProperty] private bool _purchaseAboveMrp;
    [ObservableProperty] private bool _purchaseLowMargin;

    // ═══ Sales Entry Alerts ═════════════════════════════════════════════════
    [ObservableProperty] private bool _saleBelowCost;
    [ObservableProperty] private bool _saleAboveMrp;
    [ObservableProperty] private bool _saleRateChange;
    [ObservableProperty] private bool _saleHighDiscount;
    [ObservableProperty] private bool _saleOverdueBills;
    private EntryAlertSettings _loadedAlerts = new();

    [ObservableProperty] private MessageTemplateDto? _selectedTemplate;
    [ObservableProperty] private bool _isTemplateEditorOpen;
    [ObservableProperty] private Guid? _editingTemplateId;
    [ObservableProperty] private bool _templateIsDefault;
    [ObservableProperty] private string? _templateStatus;
    [ObservableProperty] private string? _whatsappTestPhone;
    [ObservableProperty] private string? _marginInfo;
    private string? _loadedMargin;
    private string? _loadedProductionCost;
    private const string MarginDefault = "Default";

    public event Action<CompanyDto>? Saved;
}
