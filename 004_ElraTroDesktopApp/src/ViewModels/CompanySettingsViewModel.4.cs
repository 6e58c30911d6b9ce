#pragma warning disable CS1591
using CommunityToolkit.Mvvm.ComponentModel;
using BranoRel.Domain.Entities.Accounting;

namespace ElraTro.Desktop.App.ViewModels
{
    /// <summary>
    /// Controls the unified Company Settings window, a single-screen dialog for company
    /// creation, editing and operational policy.
    /// </summary>
    public partial class CompanySettingsViewModel : ViewModelBase, IKeyboardScreen
    {
        // ---- Boolean feature toggles ----

        /// <summary>
        /// Indicates whether GST is enabled for the company.
        /// </summary>
        [ObservableProperty] private bool _isGstEnabled;

        /// <summary>
        /// Indicates whether TDS is enabled for the company.
        /// </summary>
        [ObservableProperty] private bool _isTdsEnabled;

        /// <summary>
        /// Indicates whether TCS is enabled for the company.
        /// </summary>
        [ObservableProperty] private bool _isTcsEnabled;

        /// <summary>
        /// Indicates whether payroll is enabled.
        /// </summary>
        [ObservableProperty] private bool _isPayrollEnabled;

        /// <summary>
        /// Indicates whether cost-centre tracking is turned on.
        /// </summary>
        [ObservableProperty] private bool _isCostCentresEnabled;

        /// <summary>
        /// Indicates whether batch tracking is turned on.
        /// </summary>
        [ObservableProperty] private bool _isBatchTrackingEnabled;

        /// <summary>
        /// Indicates whether multi-currency support is enabled.
        /// </summary>
        [ObservableProperty] private bool _isMultiCurrencyEnabled;

        // ---- Other form fields ----

        /// <summary>
        /// Indicates whether the company is active.
        /// </summary>
        [ObservableProperty] private bool _isActive;

        /// <summary>
        /// The GST filing frequency setting.
        /// </summary>
        [ObservableProperty] private string _gstFilingFrequency = "Monthly";

        /// <summary>
        /// Indicates whether the company is E-Invoice applicable.
        /// </summary>
        [ObservableProperty] private bool _isEInvoiceApplicable;

        /// <summary>
        /// Indicates whether the company is E-Way bill applicable.
        /// </summary>
        [ObservableProperty] private bool _isEWayBillApplicable;

        /// <summary>
        /// When true, dispatch details are required before an invoice can be saved.
        /// </summary>
        [ObservableProperty] private bool _requireDispatchDetailsBeforeSave;

        /// <summary>
        /// The E-Way bill threshold value.
        /// </summary>
        [ObservableProperty] private decimal _eWayBillThreshold;

        /// <summary>
        /// The selected GSP provider.
        /// </summary>
        [ObservableProperty] private string? _gspProviderName;

        /// <summary>
        /// The e-invoice username.
        /// </summary>
        [ObservableProperty] private string? _eInvoiceUsername;

        /// <summary>
        /// The e-way bill username.
        /// </summary>
        [ObservableProperty] private string? _eWayBillUsername;

        /// <summary>
        /// The GSTR portal username.
        /// </summary>
        [ObservableProperty] private string? _gstrPortalUsername;

        /// <summary>
        /// The GST filing environment.
        /// </summary>
        [ObservableProperty] private GstFilingEnvironment _gstFilingEnvironment;

        // ---- Optional secret replacement inputs ----

        /// <summary>
        /// An optional new GSP API key entered on the form.
        /// </summary>
        [ObservableProperty] private string? _newGspApiKey;

        /// <summary>
        /// An optional new GSP API secret entered on the form.
        /// </summary>
        [ObservableProperty] private string? _newGspApiSecret;

        /// <summary>
        /// An optional new e-invoice password entered on the form.
        /// </summary>
        [ObservableProperty] private string? _newEInvoicePassword;

        /// <summary>
        /// An optional new e-way bill password entered on the form.
        /// </summary>
        [ObservableProperty] private string? _newEWayBillPassword;

        // ---- Masked display properties ----

        /// <summary>
        /// Masked display of the stored GSP API key.
        /// </summary>
        [ObservableProperty] private string? _gspApiKeyMasked;

        /// <summary>
        /// Masked display of the stored GSP API secret.
        /// </summary>
        [ObservableProperty] private string? _gspApiSecretMasked;

        /// <summary>
        /// Masked display of the stored e-invoice password.
        /// </summary>
        [ObservableProperty] private string? _eInvoicePasswordMasked;

        /// <summary>
        /// Masked display of the stored e-way bill password.
        /// </summary>
        [ObservableProperty] private string? _eWayBillPasswordMasked;

        /// <summary>
        /// The bank name.
        /// </summary>
        [ObservableProperty] private string? _bankName;

        /// <summary>
        /// The bank account number.
        /// </summary>
        [ObservableProperty] private string? _bankAccountNumber;

        /// <summary>
        /// The bank IFSC code.
        /// </summary>
        [ObservableProperty] private string? _bankIfsc;

        /// <summary>
        /// The bank branch.
        /// </summary>
        [ObservableProperty] private string? _bankBranch;

        /// <summary>
        /// The UPI id.
        /// </summary>
        [ObservableProperty] private string? _upiId;

        /// <summary>
        /// The UPI payee name.
        /// </summary>
        [ObservableProperty] private string? _upiPayeeName;

        /// <summary>
        /// The selected POS printing profile.
        /// </summary>
        [ObservableProperty] private string _posPrintProfile = "Web";

        /// <summary>
        /// The selected sales invoice printing profile, configurable independently of
        /// PosPrintProfile.
        /// </summary>
        [ObservableProperty] private string _salesPrintProfile = "40col";

        /// <summary>
        /// The SMS provider display name.
        /// </summary>
        [ObservableProperty] private string? _smsProviderName;

        /// <summary>
        /// The SMS sender id.
        /// </summary>
        [ObservableProperty] private string? _smsSenderId;
    }
}
#pragma warning restore CS1591
