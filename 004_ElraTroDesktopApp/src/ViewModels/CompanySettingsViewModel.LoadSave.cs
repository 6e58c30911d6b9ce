/*
 * Loads the active company's record into the settings form's bound properties and writes it back.
 * LoadAsync reads the company whose id is kept in the settings store, keeps the returned DTO in
 * _loaded, copies its fields into the form, then LoadExtrasAsync fetches the side panels one after
 * another. SaveAsync validates the form and sends one update command built from it. It then saves
 * each side panel only when that panel differs from what was last loaded, stores the new company
 * name, raises Saved and reloads everything. _loaded is the shared anchor: the saves refuse to run
 * without it, and CompanyBase builds the panel URLs from its id.
 */
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.Companies.Commands;
using BranoRel.Application.Features.Companies.Dtos;
using BranoRel.Application.Features.EntryAlerts;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Application.Features.CustomerSharing;
using BranoRel.Application.Features.Notifications.Dtos;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Application.Features.Vouchers.EditApproval;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Constants;
using System.Linq;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// Edits the active company's settings.
/// Loads the form sections (Company / Tax / Banking &amp; Payments / Sales &amp; POS /
/// Messaging) from CompanyDto; the save writes them all back via UpdateCompanyCommand.
/// </summary>
public partial class CompanySettingsViewModel : ViewModelBase, IKeyboardScreen
{
    /// <summary>
    /// Ledgers offered in the bank pickers; the collection instance never changes, so bindings made
    /// once keep seeing its contents.
    /// </summary>
    public ObservableCollection<LedgerDto> BankLedgers { get; } = new();

    /// <summary>
    /// The only two filing frequencies offered; LoadAsync falls back to "Monthly" when the company
    /// has none stored.
    /// </summary>
    public IReadOnlyList<string> FilingFrequencies { get; } = new[] { "Monthly", "Quarterly" };

    /// <summary>
    /// Every value of the enum, read once when the view model is built.
    /// </summary>
    public IReadOnlyList<GstFilingEnvironment> FilingEnvironments { get; } = Enum.GetValues<GstFilingEnvironment>();

    [ObservableProperty] private string _name = string.Empty;

    /// <summary>
    /// State names for the picker, built from the code table. It leaves out the entries under three
    /// specific codes and collapses names listed under several codes into one. It then sorts them
    /// case-insensitively.
    /// </summary>
    public ObservableCollection<string> States { get; } = new(
        GstStateCodes.ByCode
            .Where(p => p.Key is not ("28" or "97" or "99"))
            .Select(p => p.Value)
            .Distinct()
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Defaults like this one only show until LoadAsync overwrites them with the company's values.
    /// </summary>
    [ObservableProperty] private bool _isActive = true;

    [ObservableProperty] private string _gstFilingFrequency = "Monthly";

    /// <summary>
    /// Starting value shown before a company is loaded; Validate rejects a negative threshold.
    /// </summary>
    [ObservableProperty] private decimal _eWayBillThreshold = 50000;

    /// <summary>
    /// Used when the company has no POS print profile stored; LoadAsync applies the same fallback.
    /// </summary>
    [ObservableProperty] private string _posPrintProfile = "Thermal80";

    [ObservableProperty] private string _salesPrintProfile = "A4";

    [ObservableProperty] private bool _requireOpeningFloat = true;

    [ObservableProperty] private bool _invoicePdfLink = true;

    [ObservableProperty] private bool _portalInvoiceDownload = true;

    [ObservableProperty] private bool _portalStatementDownload = true;

    [ObservableProperty] private bool _portalSharing = true;

    // --- Stock & Costing (its own per-company settings; see the settings API) ---
    public ObservableCollection<CostingChoice> CostingChoices { get; } = new();
    /// <summary>
    /// Rows comparing costing methods, kept per company with the other stock settings.
    /// </summary>
    public ObservableCollection<StockCostingComparisonRowDto> CostingComparison { get; } = new();

    // --- Rate alerts (per company) ------------------
    [ObservableProperty] private decimal _purchaseCheaperElsewherePercent = 2;

    [ObservableProperty] private decimal _purchaseLowMarginPercent = 5;

    [ObservableProperty] private bool _purchaseDuplicateBill = true;

    [ObservableProperty] private decimal _saleRateChangePercent = 5;

    [ObservableProperty] private decimal _saleHighDiscountPercent = 10;

    [ObservableProperty] private bool _saleCreditLimit = true;

    /// <summary>
    /// Held as a decimal for the numeric box; AlertsOnScreen rounds it to whole days before saving.
    /// </summary>
    [ObservableProperty] private decimal _saleOverdueDays = 30;

    /// <summary>
    /// Options for the margin costing picker, applied on save by ApplyMarginCostingAsync.
    /// </summary>
    public ObservableCollection<MarginCostingOption> MarginChoices { get; } = new();
    public ObservableCollection<MarginCostingOption> ProductionCostChoices { get; } = new();

    // --- Messaging templates (per company; WhatsApp/SMS text with placeholders) ---
    public ObservableCollection<MessageTemplateDto> MessageTemplates { get; } = new();

    /// <summary>
    /// The code in each pair is the value stored on a template; the label is what the picker shows.
    /// </summary>
    public IReadOnlyList<CodeLabel> TemplateChannels { get; } = new[]
    {
        new CodeLabel("all", "All Channels"),
        new CodeLabel("whatsapp", "WhatsApp"),
        new CodeLabel("sms", "SMS"),
    };

    public IReadOnlyList<CodeLabel> TemplateCategories { get; } = new[]
    {
        new CodeLabel("all", "All Transactions"),
        new CodeLabel("sales", "Sales Invoice"),
        new CodeLabel("pos", "POS Invoice / Retail"),
        new CodeLabel("receipt", "Payment Receipt"),
        new CodeLabel("payment", "Payment Voucher"),
        new CodeLabel("orders", "Sales / Purchase Order"),
    };

    /// <summary>
    /// Tokens the template editor offers for insertion into the message text.
    /// </summary>
    public IReadOnlyList<string> TemplatePlaceholders { get; } = new[]
    {
        "{PartyName}", "{VoucherNumber}", "{VoucherDate}", "{VoucherType}", "{Amount}",
        "{PdfLink}", "{StatementLink}", "{CompanyName}", "{ItemsSummary}", "{Narration}",
        "{CashierName}", "{DueDate}",
    };

    /// <summary>
    /// Working name of the template being edited; kept apart from the saved MessageTemplates list.
    /// </summary>
    [ObservableProperty] private string _templateName = string.Empty;

    [ObservableProperty] private string _templateText = string.Empty;

    /// <summary>
    /// Nothing is fetched here; the form stays empty until LoadAsync runs.
    /// </summary>
    public CompanySettingsViewModel(IElraTroClient client, ISettingsStore settings)
    {
        _client = client;
        _settings = settings;
    }

    /// <summary>
    /// Lets another screen open a specific tab.
    /// </summary>
    public void OpenTab(int index) => SelectedTab = index;

    /// <summary>
    /// Loads the active company into the form.
    /// </summary>
    [RelayCommand]
    public async Task LoadAsync()
    {
        // A missing setting is treated the same as no active company, so the load stops early with
        // a prompt.
        var companyId = _settings.Get<Guid?>("ActiveCompanyId") ?? Guid.Empty;
        if (companyId == Guid.Empty)
        {
            ErrorMessage = "Open a company first (File > Switch Company).";
            return;
        }

        // IsLoading is raised before the fetch and cleared in the finally block, so it drops even
        // when the fetch throws.
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            // This DTO is assigned to _loaded before any field is copied. So a failure part-way
            // through the mapping still leaves _loaded set, and SaveAsync will accept a later
            // save.
            var c = await _client.Companies.GetByIdAsync(companyId);

            // Remember the original DTO, whose read-only fields we carry through the save.
            _loaded = c;

            // Adds the company's state when the picker list lacks it, such as one under an
            // excluded code. The check is an exact, case-sensitive match.
            if (!string.IsNullOrWhiteSpace(c.State) && !States.Contains(c.State))
            {
                States.Add(c.State);
            }

            // Company info
            Name = c.Name;
            MailingName = c.MailingName;
            Address = c.Address;
            State = c.State;
            Country = c.Country;
            PinCode = c.PinCode;
            PhoneNumber = c.PhoneNumber;
            Email = c.Email;

            // Tax & registrations
            _filling = true;
            // The try/finally guarantees _filling is cleared again even if one of these setters
            // throws.
            try
            {
                Gstin = c.Gstin;
                Pan = c.Pan;
                Tan = c.Tan;
                Cin = c.Cin;
            }
            finally
            {
                _filling = false;
            }

            // Any earlier note about the GSTIN is cleared so a freshly loaded value starts without
            // one.
            GstinNote = null;

            // Dates (DateOnly in the DTO -> DateTimeOffset for the picker)
            BooksBeginningFrom = new DateTimeOffset(c.BooksBeginningFrom.ToDateTime(TimeOnly.MinValue));
            // The DateOnly becomes midnight with the local offset. On save, DateOnly.FromDateTime
            // reads the DateTime part back, so the calendar date round-trips unchanged.
            CurrentFinancialYearFrom = new DateTimeOffset(c.CurrentFinancialYearFrom.ToDateTime(TimeOnly.MinValue));

            // Company status & modules
            IsGstEnabled = c.IsGstEnabled;
            IsTdsEnabled = c.IsTdsEnabled;
            IsTcsEnabled = c.IsTcsEnabled;
            IsPayrollEnabled = c.IsPayrollEnabled;
            IsCostCentresEnabled = c.IsCostCentresEnabled;
            IsBatchTrackingEnabled = c.IsBatchTrackingEnabled;
            IsMultiCurrencyEnabled = c.IsMultiCurrencyEnabled;
            IsActive = c.IsActive;

            // GST Filing (India)
            GstFilingFrequency = string.IsNullOrWhiteSpace(c.GstFilingFrequency) ? "Monthly" : c.GstFilingFrequency;
            IsEInvoiceApplicable = c.IsEInvoiceApplicable;
            IsEWayBillApplicable = c.IsEWayBillApplicable;
            EWayBillThreshold = c.EWayBillThreshold;
            RequireDispatchDetailsBeforeSave = c.RequireDispatchDetailsBeforeSave;
            GspProviderName = c.GspProviderName;
            GstFilingEnvironment = c.GstFilingEnvironment;
            EInvoiceUsername = c.EInvoiceUsername;
            EWayBillUsername = c.EWayBillUsername;
            GstrPortalUsername = c.GstrPortalUsername;
            // The stored value goes to a display-only property; the matching New... input box is
            // cleared further down.
            GspApiKeyMasked = c.GspApiKey;
            GspApiSecretMasked = c.GspApiSecret;
            EInvoicePasswordMasked = c.EInvoicePassword;
            EWayBillPasswordMasked = c.EWayBillPassword;

            // Banking & Payments
            BankName = c.BankName;
            BankAccountNumber = c.BankAccountNumber;
            BankIfsc = c.BankIfsc;
            BankBranch = c.BankBranch;
            UpiId = c.UpiId;
            UpiPayeeName = c.UpiPayeeName;

            // Sales & POS
            PosPrintProfile = string.IsNullOrWhiteSpace(c.PosPrintProfile) ? "Thermal80" : c.PosPrintProfile;
            SalesPrintProfile = string.IsNullOrWhiteSpace(c.SalesPrintProfile) ? "A4" : c.SalesPrintProfile;

            // Messaging
            SmsProviderName = c.SmsProviderName;
            SmsSenderId = c.SmsSenderId;
            SmsApiKeyMasked = c.SmsApiKey;
            WhatsappProviderName = c.WhatsappProviderName;
            WhatsappPhoneNumberId = c.WhatsappPhoneNumberId;
            WhatsappApiKeyMasked = c.WhatsappApiKey;
            WhatsappNotificationsEnabled = c.WhatsappNotificationsEnabled;

            // Payment Gateway
            PaymentGatewayProviderName = c.PaymentGatewayProviderName;
            PaymentGatewayKeyId = c.PaymentGatewayKeyId;
            PaymentGatewayKeySecretMasked = c.PaymentGatewayKeySecret;
            PaymentGatewayWebhookSecretMasked = c.PaymentGatewayWebhookSecret;
            AutoPrintOnPaymentApproval = c.AutoPrintOnPaymentApproval;
            RestrictSaleBelowDpPrice = c.RestrictSaleBelowDpPrice;
            RestrictSaleOnInsufficientStock = c.RestrictSaleOnInsufficientStock;
            EnableCashierShiftAndDayClose = c.EnableCashierShiftAndDayClose;
            RequireOpeningFloat = c.RequireOpeningFloat;
            RequireBlindCountOnShiftClose = c.RequireBlindCountOnShiftClose;
            AllowBillingOnlyInOpenShift = c.AllowBillingOnlyInOpenShift;
            DefaultOpeningFloat = c.DefaultOpeningFloat;
            MaxAllowedCashDifference = c.MaxAllowedCashDifference;

            // Secrets are never echoed back — every "(on file)" box starts empty.
            NewWhatsappApiKey = NewSmsApiKey = null;
            // Chained assignments set every input box in the chain to null.
            NewEInvoicePassword = NewEWayBillPassword = NewGspApiKey = NewGspApiSecret = null;
            NewPaymentGatewayWebhookSecret = NewPaymentGatewayKeySecret = null;

            // Stock & Costing, Messaging templates and the other panels are
            // fetched separately from the company row.
            await LoadExtrasAsync();
        }
        catch (Exception ex)
        {
            // Any failure during the fetch, the mapping or the extra panels ends here, and the
            // form keeps whatever values were already assigned.
            ErrorMessage = "Could not load company settings: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>A secret box: blank keeps what's on file, anything typed replaces it.</summary>
    private static string? NewSecret(string? typed)
        => string.IsNullOrWhiteSpace(typed) ? null : typed.Trim();

    /// <summary>
    /// Trims text and turns blank or whitespace-only input into null. For example, "  Pune "
    /// becomes "Pune" and "   " becomes null.
    /// </summary>
    private static string? T(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    /// <summary>
    /// Friendly check before saving, so a bad GSTIN/PAN/IFSC/UPI/PIN can't be
    /// stored. Null when all is well.
    /// </summary>
    public string? Validate()
    {
        // Checks run in order and only the first failure is reported, so a form with two bad
        // fields shows one message at a time.
        if (string.IsNullOrWhiteSpace(Name))
        {
            return "Company name is required.";
        }

        // The input is trimmed and upper-cased before matching, so a lower-case GSTIN passes here.
        // SaveAsync upper-cases it too. The pattern is 2 digits followed by 13 letters or digits,
        // 15 characters in all.
        if (!string.IsNullOrWhiteSpace(Gstin) &&
            !Regex.IsMatch(Gstin.Trim().ToUpperInvariant(),
                @"^[0-9]{2}[A-Z0-9]{10}[0-9A-Z]{3}$"))
        {
            return "GSTIN must be 15 characters, e.g. 29ABCDE1234F1Z5.";
        }

        // Five letters, four digits, one letter: "abcde1234f" passes after upper-casing.
        if (!string.IsNullOrWhiteSpace(Pan) &&
            !Regex.IsMatch(Pan.Trim().ToUpperInvariant(),
                @"^[A-Z]{5}[0-9]{4}[A-Z]$"))
        {
            return "PAN must look like ABCDE1234F.";
        }

        // Four letters, a literal zero, then six letters or digits; "HDFC0001234" is 4 + 1 + 6 =
        // 11 characters.
        if (!string.IsNullOrWhiteSpace(BankIfsc) &&
            !Regex.IsMatch(BankIfsc.Trim().ToUpperInvariant(),
                @"^[A-Z]{4}0[A-Z0-9]{6}$"))
        {
            return "IFSC must look like HDFC0001234.";
        }

        // Not upper-cased. The part before @ needs at least two word, dot or hyphen characters,
        // and the part after must start with a letter and have at least two characters. So
        // "a@bank" and "store@1bank" fail, while "store@bank" passes.
        if (!string.IsNullOrWhiteSpace(UpiId) &&
            !Regex.IsMatch(UpiId.Trim(), @"^[\w.\-]{2,}@[A-Za-z][\w]{1,}$"))
        {
            return "UPI ID must look like store@bank (no spaces).";
        }

        // Six digits with a non-zero first digit: "560001" passes, "060001" fails.
        if (!string.IsNullOrWhiteSpace(PinCode) &&
            !Regex.IsMatch(PinCode.Trim(), @"^[1-9][0-9]{5}$"))
        {
            return "PIN code must be 6 digits.";
        }

        // Zero is allowed for all three amounts; only values below zero are refused.
        if (EWayBillThreshold < 0 || DefaultOpeningFloat < 0 || MaxAllowedCashDifference < 0)
        {
            return "Amounts cannot be negative.";
        }

        return null;
    }

    [RelayCommand]
    public async Task SaveAsync()
    {
        // _loaded is null until a load has fetched the company, so an update can never go out
        // without a company id.
        if (_loaded is null)
        {
            ErrorMessage = "Nothing loaded to save.";
            return;
        }

        // Validation runs before IsLoading is raised, so a rejected form never shows the busy
        // state.
        var problem = Validate();
        if (problem is not null)
        {
            ErrorMessage = problem;
            return;
        }

        IsLoading = true;
        ErrorMessage = null;
        try
        {
            // Name is trimmed directly because Validate has already rejected a blank one. Other
            // text goes through T, so blanks are sent as null. Registration numbers and the IFSC
            // are also upper-cased.
            var cmd = new UpdateCompanyCommand(
                CompanyId: _loaded.Id,
                Name: Name.Trim(),
                MailingName: T(MailingName),
                Address: T(Address),
                State: T(State),
                Country: T(Country),
                PinCode: T(PinCode),
                PhoneNumber: T(PhoneNumber),
                Email: T(Email),
                Gstin: T(Gstin)?.ToUpperInvariant(),
                Pan: T(Pan)?.ToUpperInvariant(),
                Tan: T(Tan)?.ToUpperInvariant(),
                Cin: T(Cin)?.ToUpperInvariant(),
                IsGstEnabled: IsGstEnabled,
                IsTdsEnabled: IsTdsEnabled,
                IsTcsEnabled: IsTcsEnabled,
                IsPayrollEnabled: IsPayrollEnabled,
                IsCostCentresEnabled: IsCostCentresEnabled,
                IsBatchTrackingEnabled: IsBatchTrackingEnabled,
                IsMultiCurrencyEnabled: IsMultiCurrencyEnabled,
                IsActive: IsActive,
                GstFilingFrequency: GstFilingFrequency,
                IsEInvoiceApplicable: IsEInvoiceApplicable,
                IsEWayBillApplicable: IsEWayBillApplicable,
                GspProviderName: T(GspProviderName),
                GspApiKey: NewSecret(NewGspApiKey),
                GstFilingEnvironment: GstFilingEnvironment,
                GspApiSecret: NewSecret(NewGspApiSecret),
                EInvoiceUsername: T(EInvoiceUsername),
                // An empty box keeps what is on file; only typed text replaces it.
                EInvoicePassword: NewSecret(NewEInvoicePassword),
                EWayBillUsername: T(EWayBillUsername),
                EWayBillPassword: NewSecret(NewEWayBillPassword),
                GstrPortalUsername: T(GstrPortalUsername),
                BankName: T(BankName),
                BankAccountNumber: T(BankAccountNumber),
                BankIfsc: T(BankIfsc)?.ToUpperInvariant(),
                BankBranch: T(BankBranch),
                UpiId: T(UpiId),
                UpiPayeeName: T(UpiPayeeName),
                PosPrintProfile: PosPrintProfile,
                SalesPrintProfile: SalesPrintProfile,
                SmsProviderName: T(SmsProviderName),
                SmsApiKey: NewSecret(NewSmsApiKey),
                SmsSenderId: T(SmsSenderId),
                WhatsappProviderName: T(WhatsappProviderName),
                WhatsappApiKey: NewSecret(NewWhatsappApiKey),
                WhatsappPhoneNumberId: T(WhatsappPhoneNumberId),
                WhatsappNotificationsEnabled: WhatsappNotificationsEnabled,
                PaymentGatewayProviderName: T(PaymentGatewayProviderName),
                PaymentGatewayKeyId: T(PaymentGatewayKeyId),
                PaymentGatewayKeySecret: NewSecret(NewPaymentGatewayKeySecret),
                PaymentGatewayWebhookSecret: NewSecret(NewPaymentGatewayWebhookSecret),
                AutoPrintOnPaymentApproval: AutoPrintOnPaymentApproval,
                RestrictSaleBelowDpPrice: RestrictSaleBelowDpPrice,
                RestrictSaleOnInsufficientStock: RestrictSaleOnInsufficientStock,
                BooksBeginningFrom: BooksBeginningFrom is { } b ? DateOnly.FromDateTime(b.DateTime) : null,
                CurrentFinancialYearFrom: CurrentFinancialYearFrom is { } f ? DateOnly.FromDateTime(f.DateTime) : null,
                EWayBillThreshold: EWayBillThreshold,
                RequireDispatchDetailsBeforeSave: RequireDispatchDetailsBeforeSave,
                EnableCashierShiftAndDayClose: EnableCashierShiftAndDayClose,
                RequireOpeningFloat: RequireOpeningFloat,
                RequireBlindCountOnShiftClose: RequireBlindCountOnShiftClose,
                AllowBillingOnlyInOpenShift: AllowBillingOnlyInOpenShift,
                DefaultOpeningFloat: DefaultOpeningFloat,
                MaxAllowedCashDifference: MaxAllowedCashDifference);

            // The company update goes first. If it throws, none of the side panels below are
            // saved.
            var saved = await _client.Companies.UpdateAsync(_loaded.Id, cmd);

            // The extra panels save on their own endpoints.
            await SaveStockCostingIfChangedAsync();
            await ApplyMarginCostingAsync();
            await SaveInvoiceEditPolicyIfChangedAsync();
            await SavePurchaseRateAlertIfChangedAsync();
            await SaveCustomerSharingIfChangedAsync();

            // The returned name is stored, not the typed one, so the settings store holds whatever
            // the server kept.
            _settings.Set("ActiveCompanyName", saved.Name);
            Saved?.Invoke(saved);

            // The reload refreshes every field and clears all secret input boxes. StatusMessage is
            // set only after the reload returns.
            await LoadAsync();
            StatusMessage = "Settings saved.";
        }
        catch (Exception ex)
        {
            ErrorMessage = "Could not save: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    public bool HandleKey(Key key, KeyModifiers modifiers, bool inTextInput)
    {
        // Only Control alone matches, so Control+Shift+S falls through. The shortcut fires even
        // inside a text box because inTextInput is not checked.
        if (modifiers == KeyModifiers.Control && key == Key.S)
        {
            // Fire save from any tab
            _ = SaveAsync();
            // Returning true marks the key as handled.
            return true;
        }
        return false;
    }

    private async Task LoadCustomerSharingAsync()
    {
        try
        {
            // If this fetch fails, _loadedSharing becomes null. SaveCustomerSharingIfChangedAsync
            // then skips the sharing panel entirely, and the toggles keep their previous values.
            var settings = await ErpApi.GetAsync<CustomerSharingSettingsDto>(
                _client.HttpClient, $"{CompanyBase}/settings/customer-sharing");
            _loadedSharing = settings;
            ShowSharing(_loadedSharing);
        }
        catch
        {
            _loadedSharing = null;
        }

        // Invoice-link availability is read-only guidance.
        try
        {
            var status = await ErpApi.GetAsync<InvoiceLinkStatus>(
                _client.HttpClient, $"{CompanyBase}/invoice-links/status");
            // When available, the message quotes the server's day count; otherwise the server's
            // reason is shown as given.
            InvoiceLinkAvailability = status.Available
                ? $"Available: this is a cloud server. Each link opens only its own bill and works for {status.Days} days; the PDF is then deleted."
                : status.Reason;
        }
        catch (Exception ex)
        {
            InvoiceLinkAvailability = "Could not check: " + ErpApi.Friendly(ex);
        }
    }

    /// <summary>
    /// Copies all five sharing flags; both the load and the save path use it to refresh the
    /// toggles.
    /// </summary>
    private void ShowSharing(CustomerSharingSettingsDto s)
    {
        InvoicePdfLink = s.InvoicePdfLink;
        PortalInvoiceDownload = s.PortalInvoiceDownload;
        PortalStatementDownload = s.PortalStatementDownload;
        PortalSharing = s.PortalSharing;
        PortalBlockScreenshots = s.PortalBlockScreenshots;
    }

    /// <summary>
    /// Builds the command from the current toggles; it is also used as the "now" side of the change
    /// check.
    /// </summary>
    private UpdateCustomerSharingSettingsCommand SharingOnScreen(Guid companyId)
        => new(CompanyId: companyId,
               InvoicePdfLink: InvoicePdfLink,
               PortalInvoiceDownload: PortalInvoiceDownload,
               PortalStatementDownload: PortalStatementDownload,
               PortalSharing: PortalSharing,
               PortalBlockScreenshots: PortalBlockScreenshots);

    private async Task SaveCustomerSharingIfChangedAsync()
    {
        if (_loaded is null || _loadedSharing is null)
        {
            return;
        }
        var now = SharingOnScreen(_loaded.Id);
        var was = _loadedSharing;
        // The five flags are compared one by one. With no difference, no request is sent, so an
        // untouched panel costs nothing on save.
        if (was.InvoicePdfLink == now.InvoicePdfLink
            && was.PortalInvoiceDownload == now.PortalInvoiceDownload
            && was.PortalStatementDownload == now.PortalStatementDownload
            && was.PortalSharing == now.PortalSharing
            && was.PortalBlockScreenshots == now.PortalBlockScreenshots)
        {
            return;
        }

        var saved = await ErpApi.PutAsync<CustomerSharingSettingsDto>(
            _client.HttpClient, $"{CompanyBase}/settings/customer-sharing", now);
        // The server's reply becomes the new baseline, so the next save compares against what was
        // actually stored.
        _loadedSharing = saved;
        ShowSharing(_loadedSharing);
    }

    // The loaded company, or the active one before the form has loaded.
    private string CompanyBase => $"api/v1/companies/{_loaded?.Id ?? _settings.Get<Guid?>("ActiveCompanyId") ?? Guid.Empty}";

    /// <summary>Stock &amp; Costing + Messaging templates + ledger pickers, after the main form loaded.</summary>
    public async Task LoadExtrasAsync()
    {
        // Each panel is awaited in turn. A panel that throws stops the ones after it, and the
        // exception reaches LoadAsync's catch.
        await LoadStockCostingAsync();
        await LoadMarginCostingAsync();
        await LoadTemplatesAsync();
        await LoadEditApprovalAsync();
        await LoadAlertsAsync();
        await LoadBankLedgersAsync();
        await LoadCustomerSharingAsync();
    }

    private void DescribeEditPolicy(InvoiceEditPolicyDto p)
    {
        // Builds the help text and warning flag for the edit-approval panel from the policy
        // counts.
        var info = new List<string>
        {
            $"Managers (Owner, or a role with \"Edit saved invoices\"): {p.ManagerCount}, with a mobile number: {p.ManagersWithMobile}.",
        };

        // Only the two modes that can send an OTP need an OTP channel and managers' mobile
        // numbers.
        var needsOtp = p.Mode is InvoiceEditApprovalMode.ManagerOtp or InvoiceEditApprovalMode.ManagerPasswordOrOtp;
        if (needsOtp) info.Add(p.OtpDeliveryNote ?? string.Empty);

        // Example: mode ManagerOtp, 2 managers, 0 with a mobile. The mode is not Off and needs an
        // OTP with no mobiles, so the warning is on. The info gets the count line, the delivery
        // note and the mobile-number hint.
        EditApprovalWarning = p.Mode != InvoiceEditApprovalMode.Off
            && (p.ManagerCount == 0 || (needsOtp && (!p.OtpDeliveryConfigured || p.ManagersWithMobile == 0)));

        if (p.Mode != InvoiceEditApprovalMode.Off && p.ManagerCount == 0)
        {
            info.Add("Nobody can approve yet - give a role \"Edit saved invoices\" in Administration › Security Roles.");
        }

        if (needsOtp && p.ManagersWithMobile == 0)
        {
            info.Add("Add the managers' mobile numbers in Administration › User Accounts.");
        }

        // Empty lines, such as a missing delivery note, are dropped before joining with two
        // spaces.
        EditApprovalInfo = string.Join("  ", info.Where(l => l.Length > 0));
    }

    /// <summary>
    /// The three below-cost choices in one picker; it sets RestrictSaleBelowDpPrice and
    /// SaleBelowCost, which are saved separately.
    /// </summary>
    public string SellingBelowCostMode
    {
        // The DP-price restriction wins: when it is on, the picker shows the third mode whatever
        // SaleBelowCost holds.
        get
        {
            if (RestrictSaleBelowDpPrice)
            {
                return BelowCostModes[2];
            }
            return SaleBelowCost ? BelowCostModes[1] : BelowCostModes[0];
        }
        set
        {
            // A null value picks the first mode. A value not in the list gives IndexOf -1, which
            // Max raises to 0. Both cases clear both flags.
            var index = System.Math.Max(0, BelowCostModes.ToList().IndexOf(value ?? BelowCostModes[0]));
            RestrictSaleBelowDpPrice = index == 2;
            SaleBelowCost = index == 1;
            // Raised by hand because this property has no field of its own, so its binding would
            // not refresh otherwise.
            OnPropertyChanged();
        }
    }

    // --- Rate alerts ---------------------------------------------------------------------

    private EntryAlertSettings AlertsOnScreen()
        => new EntryAlertSettings
        {
            PurchaseRateChange = PurchaseRateAlertEnabled,
            PurchaseRateChangePercent = PurchaseRateAlertPercent,
            PurchaseCheaperElsewhere = PurchaseCheaperElsewhere,
            PurchaseCheaperElsewherePercent = PurchaseCheaperElsewherePercent,
            PurchaseAboveMrp = PurchaseAboveMrp,
            PurchaseLowMargin = PurchaseLowMargin,
            PurchaseLowMarginPercent = PurchaseLowMarginPercent,
            PurchaseDuplicateBill = PurchaseDuplicateBill,
            SaleBelowCost = SaleBelowCost,
            SaleAboveMrp = SaleAboveMrp,
            SaleRateChange = SaleRateChange,
            SaleRateChangePercent = SaleRateChangePercent,
            SaleHighDiscount = SaleHighDiscount,
            SaleHighDiscountPercent = SaleHighDiscountPercent,
            SaleCreditLimit = SaleCreditLimit,
            SaleOverdueBills = SaleOverdueBills,
            SaleOverdueDays = (int)System.Math.Round(SaleOverdueDays, MidpointRounding.AwayFromZero),
        }.Clean();

    /// <summary>
    /// Pushes stored alert settings back onto the form, including SaleBelowCost, which also drives
    /// SellingBelowCostMode.
    /// </summary>
    private void ShowAlerts(EntryAlertSettings s)
    {
        PurchaseRateAlertEnabled = s.PurchaseRateChange;
        PurchaseRateAlertPercent = s.PurchaseRateChangePercent;
        PurchaseCheaperElsewhere = s.PurchaseCheaperElsewhere;
        PurchaseCheaperElsewherePercent = s.PurchaseCheaperElsewherePercent;
        PurchaseAboveMrp = s.PurchaseAboveMrp;
        PurchaseLowMargin = s.PurchaseLowMargin;
        PurchaseLowMarginPercent = s.PurchaseLowMarginPercent;
        PurchaseDuplicateBill = s.PurchaseDuplicateBill;
        SaleBelowCost = s.SaleBelowCost;
        SaleAboveMrp = s.SaleAboveMrp;
        SaleRateChange = s.SaleRateChange;
        SaleRateChangePercent = s.SaleRateChangePercent;
        SaleHighDiscount = s.SaleHighDiscount;
        SaleHighDiscountPercent = s.SaleHighDiscountPercent;
        SaleCreditLimit = s.SaleCreditLimit;
        SaleOverdueBills = s.SaleOverdueBills;
        SaleOverdueDays = s.SaleOverdueDays;
    }

    /// <summary>
    /// Despite its name, this saves the whole alert set, both purchase and sale.
    /// </summary>
    private async Task SavePurchaseRateAlertIfChangedAsync()
    {
        if (_loaded is null)
        {
            return;
        }

        var now = AlertsOnScreen();
        var was = _loadedAlerts;
        // With no baseline loaded, the settings are always sent; otherwise a request goes out only
        // when the screen differs from the last loaded set.
        if (was is not null && was == now)
        {
            return;
        }

        var saved = await EntryAlertsApi.SetSettingsAsync(_client, _loaded.Id, now);
        // The reply is cleaned before it becomes the baseline and is shown, matching how
        // AlertsOnScreen builds the comparison side.
        _loadedAlerts = saved.Clean();
        ShowAlerts(_loadedAlerts);
    }
}
