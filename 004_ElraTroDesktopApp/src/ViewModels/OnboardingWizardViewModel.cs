/*
 * Runs a six-step company setup that either creates a new company or edits one loaded through
 * LoadExisting. Each step binds its own properties, and Validate decides whether Next may leave
 * that step; FinishAsync re-checks steps 1 to 5 before saving anything. On finish it creates the
 * company once, or fetches it when an id is already known, and then sends a full update built from
 * the wizard fields plus values carried over from that company. It then writes receipt-printer and
 * POS layout preferences to the local settings store, marks the company active and raises
 * Completed. The partial observer methods keep computed properties, the mailing name, the UPI
 * payee name and the GSTIN-derived fields in step with what is typed.
 */
using System.Collections.ObjectModel;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Printing;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.Companies.Commands;
using BranoRel.Application.Features.Companies.Dtos;
using BranoRel.Shared.Constants;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// The first-run wizard. It captures everything a business needs to start billing and,
/// when finished, creates the company - which seeds its default groups, ledgers, voucher types and
/// fiscal year on the server - and stores its printing, SMS/WhatsApp and UPI details.
///
/// Every step can be skipped ("do this later") because, like Tally, BranoRel can keep running
/// without GST/UPI/SMS; the same fields are always editable later from the company setup screens.
/// </summary>
public partial class OnboardingWizardViewModel : ViewModelBase, IKeyboardScreen
{
    /// <summary>
    /// Used for the companies API and for a raw JSON request that lists the server's printers.
    /// </summary>
    private readonly IElraTroClient _client;
    /// <summary>
    /// Local desktop store, separate from the server. It holds per-company keys under the prefix
    /// "pos.{id:N}." along with the active company id and name.
    /// </summary>
    private readonly ISettingsStore _settings;

    /// <summary>
    /// Set by LoadExisting or straight after a successful create. Once it has a value, FinishAsync
    /// fetches instead of creating, so a retry after a failed update does not create a second
    /// company.
    /// </summary>
    private Guid? _createdCompanyId;
    /// <summary>
    /// Only its BooksBeginningFrom is read later, so an edited company keeps that date when it is
    /// re-saved.
    /// </summary>
    private CompanyDto? _existing;

    /// <summary>True when the wizard opened an existing company to edit rather than creating one.</summary>
    [ObservableProperty]
    private bool _isEditingExisting;

    /// <summary>
    /// These four texts are plain computed properties, so OnIsEditingExistingChanged raises their
    /// change notifications by hand.
    /// </summary>
    public string FinishText => IsEditingExisting ? "Save company setup" : "Create my company";

    public string Heading => IsEditingExisting ? "Company Setup Wizard" : "Set up your company";

    public string WelcomeText => IsEditingExisting ? "Company Setup Wizard" : "Welcome! Let's set up your business";

    public string LaterText => IsEditingExisting ? "Close without saving" : "Do this later";

    /// <summary>Loads an existing company so every step of the wizard can edit it.</summary>
    public void LoadExisting(CompanyDto c)
    {
        _existing = c;
        // Reusing the loaded id here sends FinishAsync down the fetch-and-update path rather than
        // the create path.
        _createdCompanyId = c.Id;
        IsEditingExisting = true;

        // Setting CompanyName runs OnCompanyNameChanged, which may overwrite MailingName and
        // UpiPayeeName; both are assigned explicitly afterwards, so the stored values win.
        CompanyName = c.Name;
        MailingName = c.MailingName ?? c.Name;
        Address = c.Address ?? string.Empty;
        // A stored state that is not in States becomes null, and step 1 then refuses to move on
        // until a state is chosen.
        State = c.State is not null && States.Contains(c.State) ? c.State : null;
        PinCode = c.PinCode ?? string.Empty;
        Phone = c.PhoneNumber ?? string.Empty;
        Email = c.Email ?? string.Empty;

        // FinancialYears holds only the three recent years, so a company whose year starts earlier
        // gets its own choice inserted at index 0.
        var fy = FinancialYears.FirstOrDefault(f => f.Start == c.CurrentFinancialYearFrom);
        if (fy is null)
        {   // a year outside the usual window - keep it so nothing is lost by re-saving
            fy = new FinancialYearChoice(c.CurrentFinancialYearFrom);
            FinancialYears.Insert(0, fy);
        }
        FinancialYear = fy;

        IsGstRegistered = c.IsGstEnabled;
        Gstin = c.Gstin ?? string.Empty;
        Pan = c.Pan ?? string.Empty;
        // A blank stored frequency falls back to Monthly, matching the field's initial value.
        GstFilingFrequency = string.IsNullOrWhiteSpace(c.GstFilingFrequency) ? "Monthly" : c.GstFilingFrequency!;
        IsEInvoiceApplicable = c.IsEInvoiceApplicable;
        IsEWayBillApplicable = c.IsEWayBillApplicable;
        IsTdsEnabled = c.IsTdsEnabled;
        IsTcsEnabled = c.IsTcsEnabled;
        IsBatchTrackingEnabled = c.IsBatchTrackingEnabled;
        IsCostCentresEnabled = c.IsCostCentresEnabled;

        BankName = c.BankName ?? string.Empty;
        BankAccountNumber = c.BankAccountNumber ?? string.Empty;
        BankIfsc = c.BankIfsc ?? string.Empty;
        BankBranch = c.BankBranch ?? string.Empty;
        UpiId = c.UpiId ?? string.Empty;
        UpiPayeeName = c.UpiPayeeName ?? c.Name;

        // An unknown or missing profile code falls back to the constructor's defaults: A4 for
        // sales and the 80 mm roll for POS.
        SalesPrintFormat = PrintFormats.FirstOrDefault(f => f.Code == c.SalesPrintProfile) ?? PrintFormats[0];
        PosPrintFormat = PrintFormats.FirstOrDefault(f => f.Code == c.PosPrintProfile) ?? PrintFormats[1];
        // The printer is read from the local settings, not the server, under the same key
        // FinishAsync writes. The "N" format gives the id as 32 hex digits without hyphens.
        ReceiptPrinter = _settings.Get<string>($"pos.{c.Id:N}.printer");

        // SMS counts as enabled when a provider name is stored. Because the key field starts
        // blank, re-saving with SMS still on means step 5 accepts nothing until a key is typed;
        // the same applies to WhatsApp.
        EnableSms = !string.IsNullOrWhiteSpace(c.SmsProviderName);
        SmsProviderName = c.SmsProviderName ?? string.Empty;
        SmsSenderId = c.SmsSenderId ?? string.Empty;
        SmsApiKey = string.Empty;   // write-only on the server; type a new key to change it
        EnableWhatsapp = !string.IsNullOrWhiteSpace(c.WhatsappProviderName);
        WhatsappProviderName = c.WhatsappProviderName ?? "Meta WhatsApp Cloud API";
        WhatsappPhoneNumberId = c.WhatsappPhoneNumberId ?? string.Empty;
        WhatsappApiKey = string.Empty;
        WhatsappNotificationsEnabled = c.WhatsappNotificationsEnabled;

        // Returns to the first step. OnStepChanged fires only when the value actually differs from
        // the current step.
        Step = 1;
    }

    /// <summary>Raised when the owner finishes every step; the created company is passed along.</summary>
    public event Action<CompanyDto>? Completed;

    /// <summary>Raised when the owner skips the whole wizard ("do this later").</summary>
    public event Action? Skipped;

    /// <summary>
    /// Indexed by Step - 1 in StepTitle, so it must hold exactly StepCount entries.
    /// </summary>
    public IReadOnlyList<string> StepNames { get; } = ["Company", "GST & tax", "Bank & UPI", "Printing", "SMS & WhatsApp", "Finish"];

    /// <summary>
    /// Built from GstStateCodes with three codes left out and sorted by name, ignoring case. It
    /// stores names because the State field carries a name, not a code.
    /// </summary>
    public IReadOnlyList<string> States { get; } = GstStateCodes.ByCode
        .Where(p => p.Key is not ("28" or "97" or "99")).Select(p => p.Value).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();

    public IReadOnlyList<string> FilingFrequencies { get; } = ["Monthly", "Quarterly"];

    /// <summary>
    /// Filled by the constructor with three years, newest first. LoadExisting may insert an older
    /// year at index 0.
    /// </summary>
    public ObservableCollection<FinancialYearChoice> FinancialYears { get; } = new();

    /// <summary>
    /// Order matters: index 0 is the default sales format and index 1 the default POS format. Each
    /// Code is sent to the server as a print profile and switched on in FinishAsync.
    /// </summary>
    public IReadOnlyList<PrintChoice> PrintFormats { get; } =
    [
        new("A4", "A4 sheet (laser / inkjet)"),
        new("Thermal80", "Thermal roll 80 mm (3 inch)"),
        new("Thermal58", "Thermal roll 58 mm (2 inch)"),
    ];

    public IReadOnlyList<string> SmsProviders { get; } = ["MSG91", "Fast2SMS", "Textlocal", "Twilio", "Gupshup", "Kaleyra"];

    public IReadOnlyList<string> WhatsappProviders { get; } = ["Meta WhatsApp Cloud API"];

    /// <summary>
    /// Filled lazily the first time step 4 is entered while the list is empty.
    /// </summary>
    public ObservableCollection<string> Printers { get; } = new();

    // ----- page state ------------------------------------------------------------

    [ObservableProperty]
    private int _step = 1;

    /// <summary>
    /// The last step only shows the review, so FinishAsync validates steps 1 up to StepCount - 1.
    /// </summary>
    public const int StepCount = 6;

    /// <summary>
    /// While true, Next, SkipStep, DoLater and FinishAsync return early and CanGoBack is false.
    /// </summary>
    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private string? _statusMessage;

    // ----- step 1: company -------------------------------------------------------

    [ObservableProperty]
    private string _companyName = string.Empty;

    [ObservableProperty]
    private string _mailingName = string.Empty;

    [ObservableProperty]
    private string _address = string.Empty;

    // Maps to the server's "State" attribute, which is what decides CGST+SGST vs IGST.
    [ObservableProperty]
    private string? _state;

    [ObservableProperty]
    private string _pinCode = string.Empty;

    [ObservableProperty]
    private string _phone = string.Empty;

    [ObservableProperty]
    private string _email = string.Empty;

    /// <summary>
    /// Step 1 requires a year. For a new company its Start is passed as both the create dates and
    /// CurrentFinancialYearFrom.
    /// </summary>
    [ObservableProperty]
    private FinancialYearChoice? _financialYear;

    // ----- step 2: GST -----------------------------------------------------------

    [ObservableProperty]
    private bool _isGstRegistered = true;

    /// <summary>
    /// Every edit runs OnGstinChanged, which can fill State and Pan from a full 15-character GSTIN.
    /// </summary>
    [ObservableProperty]
    private string _gstin = string.Empty;

    [ObservableProperty]
    private string _pan = string.Empty;

    [ObservableProperty]
    private string _gstFilingFrequency = "Monthly";

    [ObservableProperty]
    private bool _isEInvoiceApplicable;

    [ObservableProperty]
    private bool _isEWayBillApplicable;

    [ObservableProperty]
    private bool _isTdsEnabled;

    [ObservableProperty]
    private bool _isTcsEnabled;

    [ObservableProperty]
    private bool _isBatchTrackingEnabled;

    [ObservableProperty]
    private bool _isCostCentresEnabled;

    /// <summary>
    /// Feedback from OnGstinChanged; it is cleared on every GSTIN edit.
    /// </summary>
    [ObservableProperty]
    private string? _gstinNote;

    // ----- step 3: bank & UPI ----------------------------------------------------

    [ObservableProperty]
    private string _bankName = string.Empty;

    [ObservableProperty]
    private string _bankAccountNumber = string.Empty;

    [ObservableProperty]
    private string _bankIfsc = string.Empty;

    [ObservableProperty]
    private string _bankBranch = string.Empty;

    [ObservableProperty]
    private string _upiId = string.Empty;

    [ObservableProperty]
    private string _upiPayeeName = string.Empty;

    // ----- step 4: printing ------------------------------------------------------

    [ObservableProperty]
    private PrintChoice? _salesPrintFormat;

    [ObservableProperty]
    private PrintChoice? _posPrintFormat;

    /// <summary>
    /// Saved only to local settings and the POS print profile; it is not part of the server update.
    /// </summary>
    [ObservableProperty]
    private string? _receiptPrinter;

    // ----- step 5: SMS & WhatsApp ------------------------------------------------

    [ObservableProperty]
    private bool _enableSms;

    [ObservableProperty]
    private string _smsProviderName = string.Empty;

    [ObservableProperty]
    private string _smsSenderId = string.Empty;

    /// <summary>
    /// Sent to the server only while EnableSms is on; otherwise null is sent.
    /// </summary>
    [ObservableProperty]
    private string _smsApiKey = string.Empty;

    [ObservableProperty]
    private bool _enableWhatsapp;

    [ObservableProperty]
    private string _whatsappProviderName = "Meta WhatsApp Cloud API";

    [ObservableProperty]
    private string _whatsappPhoneNumberId = string.Empty;

    [ObservableProperty]
    private string _whatsappApiKey = string.Empty;

    /// <summary>
    /// Sent as false whenever WhatsApp is off, whatever this value is.
    /// </summary>
    [ObservableProperty]
    private bool _whatsappNotificationsEnabled = true;

    public OnboardingWizardViewModel(IElraTroClient client, ISettingsStore settings)
    {
        _client = client;
        _settings = settings;

        // Indian financial year starts 1 April; offer the current year and the two before.
        var today = DateTime.Today;
        // The year starts on 1 April. In January, month 1 is below 4, so startYear is the previous
        // calendar year; from April on it is the current year.
        var startYear = today.Month >= 4 ? today.Year : today.Year - 1;
        // Adds startYear, startYear - 1 and startYear - 2, newest first, so index 0 becomes the
        // default choice.
        for (var y = startYear; y >= startYear - 2; y--)
            FinancialYears.Add(new FinancialYearChoice(new DateOnly(y, 4, 1)));
        FinancialYear = FinancialYears[0];

        // Indexes 0 and 1 are the A4 and 80 mm thermal entries of PrintFormats.
        SalesPrintFormat = PrintFormats[0];
        PosPrintFormat = PrintFormats[1];
    }

    // One boolean per step for the page to bind its panels to; all are re-raised on every step change.
    public bool IsStep1 => Step == 1;
    public bool IsStep2 => Step == 2;
    public bool IsStep3 => Step == 3;
    public bool IsStep4 => Step == 4;
    public bool IsStep5 => Step == 5;
    public bool IsStep6 => Step == 6;

    /// <summary>
    /// Depends on IsBusy as well as Step, which is why OnIsBusyChanged re-raises it.
    /// </summary>
    public bool CanGoBack => Step > 1 && !IsBusy;
    public bool IsLastStep => Step == StepCount;
    public bool IsNotLastStep => Step < StepCount;

    /// <summary>
    /// For Step 3 this reads "Step 3 of 6 - Bank &amp; UPI".
    /// </summary>
    public string StepTitle => $"Step {Step} of {StepCount} - {StepNames[Step - 1]}";

    /// <summary>
    /// Step 3 gives 3 * 100.0 / 6 = 50.0.
    /// </summary>
    public double ProgressPercent => Step * 100.0 / StepCount;

    /// <summary>True on the steps the owner can always come back to later ("skip for now").</summary>
    public bool IsOptionalStep => Step is 3 or 4 or 5;

    /// <summary>A one-look summary of the choices, shown on the last step.</summary>
    public string ReviewText => string.Join(Environment.NewLine,
        $"Company:  {CompanyName.Trim()}" + (string.IsNullOrWhiteSpace(MailingName) || MailingName.Trim() == CompanyName.Trim() ? "" : $"  ({MailingName.Trim()})"),
        $"Address:  {Join(Address, State, PinCode)}",
        $"Contact:  {Join(Phone, Email)}",
        $"Financial year:  {FinancialYear?.Label}",
        IsGstRegistered
            ? $"GST:  {Gstin.Trim().ToUpperInvariant()}  ·  {GstFilingFrequency} returns"
                + (IsEInvoiceApplicable ? "  ·  e-Invoice" : "") + (IsEWayBillApplicable ? "  ·  e-Way Bill" : "")
            : "GST:  not registered",
        $"PAN:  {(string.IsNullOrWhiteSpace(Pan) ? "-" : Pan.Trim().ToUpperInvariant())}",
        $"Bank:  {(string.IsNullOrWhiteSpace(BankName) ? "later" : Join(BankName, BankAccountNumber, BankIfsc))}" +
            (string.IsNullOrWhiteSpace(UpiId) ? "" : $"  ·  UPI {UpiId.Trim()}"),
        $"Printing:  invoices {SalesPrintFormat?.Label}  ·  POS bills {PosPrintFormat?.Label}" +
            (string.IsNullOrWhiteSpace(ReceiptPrinter) ? "" : $"  ·  printer {ReceiptPrinter}"),
        $"SMS:  {(EnableSms ? SmsProviderName.Trim() : "off")}  ·  WhatsApp:  {(EnableWhatsapp ? WhatsappProviderName.Trim() : "off")}");

    /// <summary>
    /// Drops blank parts, trims the rest and joins them with ", ". For example ("Main Rd", null, "
    /// ") gives "Main Rd", and all-blank input gives "-".
    /// </summary>
    private static string Join(params string?[] parts)
    {
        var joined = string.Join(", ", parts.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!.Trim()));
        return string.IsNullOrEmpty(joined) ? "-" : joined;
    }

    /// <summary>
    /// Starts with the printers installed on this machine, then appends server printers whose names
    /// are not already listed. A failure in either source is swallowed, so the list can end up
    /// empty.
    /// </summary>
    private async Task LoadPrintersAsync()
    {
        var names = new List<string>();
        try { names.AddRange(InstalledPrinters.List()); } catch { }

        string? serverDefault = null;   // the SERVER's printer, if the desktop can't see one
        try
        {
            // Decoded with the shared ErpJson options; a null body is treated as an empty list
            // below.
            var printers = await _client.HttpClient.GetFromJsonAsync<List<PrinterInfo>>("api/v1/system/printers", ErpJson.Options);
            foreach (var p in printers ?? [])
                if (!names.Contains(p.Name)) names.Add(p.Name);
            // Remembered only as a fallback for when this machine reports no default printer.
            serverDefault = printers?.FirstOrDefault(p => p.Default)?.Name;
        }
        catch { }   // server too old or offline - the local list is the one that matters for this machine

        // The collection is replaced only after both sources finish. The ??= below fills
        // ReceiptPrinter only when it is still null, so a printer loaded or chosen earlier is
        // kept.
        Printers.Clear();
        foreach (var n in names) Printers.Add(n);
        // Default to this machine's printer, else the server's.
        ReceiptPrinter ??= InstalledPrinters.Default() ?? serverDefault;
    }

    /// <summary>
    /// Shape of one entry in the server's printer list; PortName is not read.
    /// </summary>
    private sealed record PrinterInfo(string Name, bool Default, string? PortName);

    /// <summary>The reason a step can't be left, or null. "Do this later" on a later step skips this.</summary>
    public string? Validate(int step) => step switch
    {
        1 => string.IsNullOrWhiteSpace(CompanyName) ? "Enter your business name - it is printed on bills and reports."
           : CompanyName.Trim().Length > 300 ? "The business name is too long."
           : string.IsNullOrWhiteSpace(State) ? "Choose the state your business is in (it decides CGST + SGST or IGST)."
           : !string.IsNullOrWhiteSpace(PinCode) && !Regex.IsMatch(PinCode.Trim(), @"^[1-9][0-9]{5}$") ? "PIN code must be 6 digits."
           : !string.IsNullOrWhiteSpace(Phone) && !Regex.IsMatch(Phone.Trim(), @"^\+?[0-9 \-]{8,15}$") ? "The phone number does not look right."
           : !string.IsNullOrWhiteSpace(Email) && !Regex.IsMatch(Email.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$") ? "The e-mail address does not look right."
           : FinancialYear is null ? "Choose the financial year."
           : null,
        2 => IsGstRegistered
                ? string.IsNullOrWhiteSpace(Gstin) ? "Enter your GSTIN, or untick \"GST registered\"."
                : Gstin.Trim().ToUpperInvariant() is var g && !GstStateCodes.IsValidGstinFormat(g) ? "GSTIN must be 15 characters, e.g. 29ABCDE1234F1Z5."
                // The GSTIN's own state code and the state the user picked must agree.
                : GstStateCodes.TryGetCode(State) is { } code && code != g[..2]
                    ? $"The GSTIN is for {GstStateCodes.TryGetStateName(g[..2])}, but the company's state is {State}. Correct one of them."
                : !string.IsNullOrWhiteSpace(Pan) && !Regex.IsMatch(Pan.Trim().ToUpperInvariant(), @"^[A-Z]{5}[0-9]{4}[A-Z]$") ? "PAN must look like ABCDE1234F."
                : null
                : !string.IsNullOrWhiteSpace(Pan) && !Regex.IsMatch(Pan.Trim().ToUpperInvariant(), @"^[A-Z]{5}[0-9]{4}[A-Z]$") ? "PAN must look like ABCDE1234F."
                : null,
        3 => !string.IsNullOrWhiteSpace(BankIfsc) && !Regex.IsMatch(BankIfsc.Trim().ToUpperInvariant(), @"^[A-Z]{4}0[A-Z0-9]{6}$") ? "IFSC must look like HDFC0001234."
           : !string.IsNullOrWhiteSpace(BankAccountNumber) && !Regex.IsMatch(BankAccountNumber.Trim(), @"^[0-9A-Za-z]{6,20}$") ? "The account number should be 6 to 20 letters or digits."
           : !string.IsNullOrWhiteSpace(UpiId) && !Regex.IsMatch(UpiId.Trim(), @"^[\w.\-]{2,}@[A-Za-z][\w]{1,}$") ? "UPI ID must look like store@bank."
           : null,
        4 => SalesPrintFormat is null || PosPrintFormat is null ? "Choose the print formats." : null,
        5 => EnableSms && (string.IsNullOrWhiteSpace(SmsProviderName) || string.IsNullOrWhiteSpace(SmsApiKey))
                ? "For SMS, enter the provider and its API key - or turn SMS off for now."
            : EnableSms && !string.IsNullOrWhiteSpace(SmsSenderId) && !Regex.IsMatch(SmsSenderId.Trim(), @"^[A-Za-z0-9]{3,11}$")
                ? "The SMS sender ID is 6 letters (DLT approved), e.g. SHOPIN."
            : EnableWhatsapp && (string.IsNullOrWhiteSpace(WhatsappPhoneNumberId) || string.IsNullOrWhiteSpace(WhatsappApiKey))
                ? "For WhatsApp, enter the phone number ID and the access token from Meta - or turn WhatsApp off for now."
            : null,
        _ => null,
    };

    // ----- commands --------------------------------------------------------------

    [RelayCommand]
    public void Next()
    {
        // Cannot advance past the review step or while a save is running.
        if (IsBusy || Step >= StepCount) return;
        // Validate tests its conditions in order and returns the first failing message, or null.
        // Optional fields are checked only when non-blank: a blank PIN passes, while "012345"
        // fails because the first digit must be 1 to 9.
        ErrorMessage = Validate(Step);
        if (ErrorMessage is not null) return;
        // OnStepChanged then clears ErrorMessage and refreshes every step-dependent property.
        Step++;
    }

    [RelayCommand]
    public void Back()
    {
        // CanGoBack covers both cases: being on step 1 and being busy.
        if (!CanGoBack) return;
        Step--;
    }

    /// <summary>Skip the current optional step and move on (for example while GST, bank or SMS is pending).</summary>
    [RelayCommand]
    public void SkipStep()
    {
        // Only steps 3, 4 and 5 can be skipped; steps 1 and 2 must pass Validate through Next.
        if (IsBusy || !IsOptionalStep) return;
        // Skipping a step must leave it behind cleanly: anything half-filled in it is as good as not entered.
        switch (Step)
        {
            case 3:
                // The chained assignment blanks all five bank and UPI fields so step 3 validation
                // passes. UpiPayeeName is kept, and the update falls back to the company name when
                // it is blank anyway.
                BankName = BankAccountNumber = BankIfsc = BankBranch = UpiId = string.Empty;
                break;
            case 4:
                // No printer chosen: the wizard seeds nothing into the POS printer setting.
                ReceiptPrinter = null;
                break;
            case 5:
                // With both switches off, step 5 validation passes and the update sends null for
                // every SMS and WhatsApp field.
                EnableSms = EnableWhatsapp = false;
                break;
        }
        // Skipping does not run Validate; FinishAsync checks every step again later, and the
        // fields just cleared pass it.
        ErrorMessage = null;
        Step++;
    }

    /// <summary>Closes the wizard without saving anything - "do this later" for the whole setup.</summary>
    [RelayCommand]
    public void DoLater()
    {
        if (IsBusy) return;
        // Nothing is sent to the server and no settings are written on this path.
        Skipped?.Invoke();
    }

    [RelayCommand]
    public async Task FinishAsync()
    {
        if (IsBusy) return;
        // Re-checks steps 1 to 5 in order, because SkipStep and Back can leave an earlier step
        // changed but never validated.
        for (var s = 1; s < StepCount; s++)
        {
            var reason = Validate(s);
            // Step must be set before ErrorMessage: OnStepChanged clears ErrorMessage, so the
            // reverse order would wipe the message straight away.
            if (reason is not null) { Step = s; ErrorMessage = reason; return; }
        }
        // Busy is set before any await, so a second Finish click or Ctrl+Enter returns early
        // instead of creating twice.
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // Cannot be null here, because Validate(1) rejects a missing financial year.
            var fy = FinancialYear!.Start;

            // When creating, the server seeds the company's groups, ledgers, voucher types and fiscal year.
            CompanyDto created;
            // With a known id, the current server copy is fetched so fields the wizard does not
            // edit can be copied from it into the update.
            if (_createdCompanyId is { } existingId)
            {
                created = await _client.Companies.GetByIdAsync(existingId);
            }
            else
            {
                // Creates the company with its name, the chosen year start in two positions, the
                // GST, TDS, TCS, cost-centre and batch switches, and fixed values for the rest.
                // Everything else is applied by the update that follows.
                StatusMessage = "Creating your company with its standard groups, ledgers and voucher types...";
                created = await _client.Companies.CreateAsync(new CreateCompanyCommand(
                    CompanyName.Trim(),
                    fy,
                    fy,
                    IsGstRegistered,
                    IsTdsEnabled,
                    IsTcsEnabled,
                    false,
                    IsCostCentresEnabled,
                    IsBatchTrackingEnabled,
                    false,
                    false,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    false,
                    null,
                    true));
                // Recorded before the update, so if the update fails the next click fetches this
                // company instead of creating another.
                _createdCompanyId = created.Id;
            }

            StatusMessage = "Saving GST, bank, printing and messaging details...";

            // A new company has no _existing, so its books begin at the chosen financial year
            // start.
            var requestedGp = _existing?.BooksBeginningFrom ?? fy;   // keep an existing company's books-beginning date

            // The update sends every field. Anything the wizard does not edit (TAN, CIN, GSP and
            // e-invoice user names, gateway, shift and e-way-bill settings) is copied from the
            // company fetched or created above. e-Invoice and e-Way Bill are forced off when the
            // company is not GST registered.
            var updated = await _client.Companies.UpdateAsync(created.Id, new UpdateCompanyCommand(
                CompanyId: created.Id,
                Name: CompanyName.Trim(),
                MailingName: TrimOrNull(MailingName) ?? CompanyName.Trim(),
                Address: TrimOrNull(Address),
                State: State,
                Country: "India",
                PinCode: TrimOrNull(PinCode),
                PhoneNumber: TrimOrNull(Phone),
                Email: TrimOrNull(Email),
                Gstin: IsGstRegistered ? Gstin.Trim().ToUpperInvariant() : null,
                Pan: TrimOrNull(Pan)?.ToUpperInvariant(),
                Tan: created.Tan,
                Cin: created.Cin,
                IsGstEnabled: IsGstRegistered,
                IsTdsEnabled: IsTdsEnabled,
                IsTcsEnabled: IsTcsEnabled,
                IsPayrollEnabled: created.IsPayrollEnabled,
                IsCostCentresEnabled: IsCostCentresEnabled,
                IsBatchTrackingEnabled: IsBatchTrackingEnabled,
                IsMultiCurrencyEnabled: created.IsMultiCurrencyEnabled,
                IsActive: true,
                GstFilingFrequency: GstFilingFrequency,
                IsEInvoiceApplicable: IsGstRegistered && IsEInvoiceApplicable,
                IsEWayBillApplicable: IsGstRegistered && IsEWayBillApplicable,
                GspProviderName: created.GspProviderName,
                // Credentials a blank field leaves unchanged - the owner typed them in other product screens.
                GspApiKey: null,
                GstFilingEnvironment: created.GstFilingEnvironment,
                GspApiSecret: null,
                EInvoiceUsername: created.EInvoiceUsername,
                EInvoicePassword: null,
                EWayBillUsername: created.EWayBillUsername,
                EWayBillPassword: null,
                GstrPortalUsername: created.GstrPortalUsername,
                BankName: TrimOrNull(BankName),
                BankAccountNumber: TrimOrNull(BankAccountNumber),
                BankIfsc: TrimOrNull(BankIfsc)?.ToUpperInvariant(),
                BankBranch: TrimOrNull(BankBranch),
                UpiId: TrimOrNull(UpiId),
                UpiPayeeName: TrimOrNull(UpiPayeeName) ?? CompanyName.Trim(),
                PosPrintProfile: PosPrintFormat!.Code,
                SalesPrintProfile: SalesPrintFormat!.Code,
                SmsProviderName: EnableSms ? TrimOrNull(SmsProviderName) : null,
                SmsApiKey: EnableSms ? TrimOrNull(SmsApiKey) : null,
                SmsSenderId: EnableSms ? TrimOrNull(SmsSenderId)?.ToUpperInvariant() : null,
                WhatsappProviderName: EnableWhatsapp ? TrimOrNull(WhatsappProviderName) : null,
                WhatsappApiKey: EnableWhatsapp ? TrimOrNull(WhatsappApiKey) : null,
                WhatsappPhoneNumberId: EnableWhatsapp ? TrimOrNull(WhatsappPhoneNumberId) : null,
                WhatsappNotificationsEnabled: EnableWhatsapp && WhatsappNotificationsEnabled,
                // Carried over so the wizard doesn't drop the payment gateway setup.
                PaymentGatewayProviderName: created.PaymentGatewayProviderName,
                PaymentGatewayKeyId: created.PaymentGatewayKeyId,
                PaymentGatewayKeySecret: null,
                PaymentGatewayWebhookSecret: null,
                AutoPrintOnPaymentApproval: created.AutoPrintOnPaymentApproval,
                RestrictSaleBelowDpPrice: created.RestrictSaleBelowDpPrice,
                RestrictSaleOnInsufficientStock: created.RestrictSaleOnInsufficientStock,
                BooksBeginningFrom: requestedGp,
                CurrentFinancialYearFrom: fy,
                EWayBillThreshold: created.EWayBillThreshold,
                RequireDispatchDetailsBeforeSave: created.RequireDispatchDetailsBeforeSave,
                EnableCashierShiftAndDayClose: created.EnableCashierShiftAndDayClose,
                RequireOpeningFloat: created.RequireOpeningFloat,
                RequireBlindCountOnShiftClose: created.RequireBlindCountOnShiftClose,
                AllowBillingOnlyInOpenShift: created.AllowBillingOnlyInOpenShift,
                DefaultOpeningFloat: created.DefaultOpeningFloat,
                MaxAllowedCashDifference: created.MaxAllowedCashDifference), default);

            // Printing preferences the rest of the app reads straight from the DESKTOP settings store.
            var posPrefix = $"pos.{updated.Id:N}.";
            // The printer key is written only when a printer is chosen, so skipping step 4 leaves
            // any printer stored earlier for this company in place.
            if (!string.IsNullOrWhiteSpace(ReceiptPrinter))
                _settings.Set(posPrefix + "printer", ReceiptPrinter!);
            // True only for the 58 mm roll; the A4 and 80 mm formats store false.
            _settings.Set(posPrefix + "paper58", PosPrintFormat.Code == "Thermal58");

            // The POS profile is loaded under the name "POS", not per company id. Its layout
            // follows the format code: Thermal58 gives ThermalNarrow, Thermal80 gives Thermal, A4
            // gives Standard, and any other code keeps the loaded layout.
            var posDefaults = PrintProfiles.Load(_settings, "POS");
            posDefaults = PosPrintFormat.Code switch
            {
                "Thermal58" => posDefaults with { Layout = PrintLayout.ThermalNarrow },
                "Thermal80" => posDefaults with { Layout = PrintLayout.Thermal },
                "A4" => posDefaults with { Layout = PrintLayout.Standard },
                _ => posDefaults,
            };
            // The profile's printer changes only when one was chosen; otherwise it keeps its saved
            // printer.
            if (!string.IsNullOrWhiteSpace(ReceiptPrinter))
                posDefaults = posDefaults with { PrinterName = ReceiptPrinter! };
            PrintProfiles.Save(_settings, posDefaults);

            // Make the new company the active one.
            _settings.Set("ActiveCompanyId", updated.Id);
            // Uses the name returned by the server, together with the id stored on the line above.
            _settings.Set("ActiveCompanyName", updated.Name);

            StatusMessage = "Your company is ready.";
            // Listeners receive the result of the update, not the earlier create or fetch result.
            Completed?.Invoke(updated);
        }
        catch (Exception ex)
        {
            // The message depends on the mode and on whether a create already succeeded. For
            // example, if the create worked but the update threw, it reads "The company was
            // created, but..." and the next click takes the fetch path because _createdCompanyId
            // is set.
            StatusMessage = null;
            ErrorMessage = IsEditingExisting
                ? "The company setup could not be saved: " + ErpApi.Friendly(ex)
                : (_createdCompanyId.HasValue
                    ? "The company was created, but its details could not all be saved: "
                    : "The company could not be created: ") + ErpApi.Friendly(ex) + " Click Create again to retry.";
        }
        finally
        {
            // Runs on success and on failure alike, which re-enables the commands and, through
            // OnIsBusyChanged, Back.
            IsBusy = false;
        }
    }

    /// <summary>Trimmed-or-null, so untouched optional fields are sent as explicit nulls.</summary>
    private static string? TrimOrNull(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    /// <summary>Ctrl+Enter moves through the wizard; Enter alone leaves the focused field alone.</summary>
    public bool HandleKey(Key key, KeyModifiers modifiers, bool inTextInput)
    {
        // Only Ctrl with no other modifier matches; plain Enter and other combinations return
        // false so the focused control handles them. inTextInput is not read.
        if (key == Key.Enter && modifiers == KeyModifiers.Control)
        {
            // The returned task is discarded; FinishAsync reports failures through ErrorMessage
            // rather than to this caller.
            if (IsLastStep) _ = FinishAsync();
            else Next();
            return true;
        }
        // Returning false tells the caller the key was not handled here.
        return false;
    }

    // ----- observers -------------------------------------------------------------

    partial void OnIsEditingExistingChanged(bool value)
    {
        // Raised by hand because these four properties are computed from IsEditingExisting.
        OnPropertyChanged(nameof(FinishText));
        OnPropertyChanged(nameof(Heading));
        OnPropertyChanged(nameof(WelcomeText));
        OnPropertyChanged(nameof(LaterText));
    }

    partial void OnStepChanged(int value)
    {
        // Every computed property that reads Step is listed here. ReviewText is refreshed only by
        // this handler, so the summary reflects the values held when a step is entered.
        var twins = new[] { nameof(IsStep1), nameof(IsStep2), nameof(IsStep3), nameof(IsStep4), nameof(IsStep5), nameof(IsStep6),
            nameof(CanGoBack), nameof(IsLastStep), nameof(IsNotLastStep), nameof(StepTitle), nameof(ProgressPercent), nameof(IsOptionalStep), nameof(ReviewText) };
        foreach (var p in twins) OnPropertyChanged(p);
        // Moving between steps clears any message; this is why FinishAsync sets Step first and
        // only then sets ErrorMessage.
        ErrorMessage = null;
        // Printers load only on entering step 4 with an empty list. If both sources fail, the list
        // stays empty and loading is tried again on the next visit.
        if (value == 4 && Printers.Count == 0)
            _ = LoadPrintersAsync();
    }

    /// <summary>
    /// Keeps the Back button's enabled state in line with saves.
    /// </summary>
    partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(CanGoBack));

    partial void OnCompanyNameChanged(string? oldValue, string newValue)
    {
        // Keep the printed/"mailing" name in step with the business name unless the owner has edited it.
        if (string.IsNullOrWhiteSpace(MailingName) || MailingName == (oldValue ?? string.Empty))
            MailingName = newValue;
        // The same rule applies to the UPI payee name. Typing "Ac" and then "Acm" moves a payee
        // name of "Ac" to "Acm", but once the owner types a different payee name it no longer
        // follows the company name.
        if (string.IsNullOrWhiteSpace(UpiPayeeName) || UpiPayeeName == (oldValue ?? string.Empty))
            UpiPayeeName = newValue;
    }

    /// <summary>Pick the state and PAN up from the GSTIN as soon as its two parts parse.</summary>
    partial void OnGstinChanged(string value)
    {
        // Null is treated as empty, and the value is trimmed and upper-cased before checking.
        var g = (value ?? string.Empty).Trim().ToUpperInvariant();
        GstinNote = null;
        // A GSTIN of any other length clears the note and changes nothing, so no warning appears
        // while it is still being typed.
        if (g.Length != 15) return;
        // A full-length GSTIN in the wrong format only sets the note; State and Pan are left
        // unchanged.
        if (!GstStateCodes.IsValidGstinFormat(g)) { GstinNote = "This GSTIN does not look right - check it against your GST certificate."; return; }

        // The server keys GST off the NAME in the State attribute, so store the name, not the code.
        var name = GstStateCodes.TryGetStateName(g[..2]);
        // State is replaced only when the code maps to a name that States offers; otherwise the
        // previous choice stays.
        if (name is not null && States.Contains(name))
            State = name;
        // The PAN is the ten characters after the two-character state code. For example,
        // "29ABCDE1234F1Z5" gives "ABCDE1234F".
        Pan = g.Substring(2, 10);
        // The note shows the current State even when the line above left it unchanged.
        GstinNote = $"State {State} and PAN {Pan} filled in from the GSTIN.";
    }
}
