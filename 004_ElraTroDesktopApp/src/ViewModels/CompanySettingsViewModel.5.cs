using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Host;
using ElraTro.Desktop.Setup;
using ElraTro.Desktop.Sync;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Microsoft.Data.SqlClient;

namespace ElraTro.Desktop.App.ViewModels;

public partial class CompanySettingsViewModel : ViewModelBase, IKeyboardScreen
{
    [ObservableProperty] private string _whatsappProviderName = string.Empty;
    [ObservableProperty] private string _whatsappPhoneNumberId = string.Empty;
    [ObservableProperty] private bool _whatsappNotificationsEnabled;
    /// <summary>
    /// Holds a newly typed key only. The stored key is shown through SmsApiKeyMasked, so an empty
    /// value here means no new key was typed.
    /// </summary>
    [ObservableProperty] private string _newSmsApiKey = string.Empty;
    [ObservableProperty] private string _newWhatsappApiKey = string.Empty;
    [ObservableProperty] private string _smsApiKeyMasked = string.Empty;
    [ObservableProperty] private string _whatsappApiKeyMasked = string.Empty;

    [ObservableProperty] private string _paymentGatewayProviderName = "Razorpay";
    [ObservableProperty] private string _paymentGatewayKeyId = string.Empty;
    /// <summary>
    /// Same split as the messaging keys: the new secret is typed here and the saved one is shown
    /// only through its masked field.
    /// </summary>
    [ObservableProperty] private string _newPaymentGatewayKeySecret = string.Empty;
    [ObservableProperty] private string _newPaymentGatewayWebhookSecret = string.Empty;
    [ObservableProperty] private string _paymentGatewayKeySecretMasked = string.Empty;
    [ObservableProperty] private string _paymentGatewayWebhookSecretMasked = string.Empty;

    [ObservableProperty] private bool _autoPrintOnPaymentApproval = true;

    [ObservableProperty] private bool _restrictSaleBelowDpPrice;

    /// <summary>
    /// Turning the restriction on forces the costing choice to DP-inclusive-VAT, so the
    /// dealer-price floor and the recorded item cost use the same basis. Turning it off leaves the
    /// current choice as it is.
    /// </summary>
    partial void OnRestrictSaleBelowDpPriceChanged(bool value)
    {
        if (value)
        {
            SelectedCosting = CostingChoice.DpIncVat;
        }
        
        // Runs on both on and off, so the costing text is refreshed even when the costing choice
        // itself did not change.
        UpdateCostingInfo();
    }

    [ObservableProperty] private bool _restrictSaleOnInsufficientStock;

    [ObservableProperty] private bool _enableCashierShiftAndDayClose;

    [ObservableProperty]
    private bool _requireOpeningFloat;

    [ObservableProperty]
    private bool _requireBlindCountOnShiftClose;

    [ObservableProperty]
    private bool _allowBillingOnlyInOpenShift;

    [ObservableProperty]
    private decimal _defaultOpeningFloat;

    [ObservableProperty]
    private decimal _maxAllowedCashDifference;

    [ObservableProperty]
    private bool _invoicePdfLink;

    [ObservableProperty]
    private bool _portalInvoiceDownload;

    [ObservableProperty]
    private bool _portalStatementDownload;

    [ObservableProperty]
    private bool _portalSharing;

    [ObservableProperty]
    private bool _portalBlockScreenshots;

    /// <summary>
    /// Starts as "UntilPaid". The value is a plain string, so any code that reads it must match
    /// this exact spelling.
    /// </summary>
    [ObservableProperty]
    private string _invoiceLinkAvailability = "UntilPaid";

    [ObservableProperty]
    private CostingChoice _selectedCosting = CostingChoice.DpIncVat;

    [ObservableProperty]
    private string _costingInfo = "DP costing records SKU DP-Inc-VAT sums as the item's cost in CostingHistory.";

    [ObservableProperty]
    private string _costingComparisonInfo = string.Empty;

    /// <summary>
    /// The explicit values keep BelowDpOrMrp equal to BelowDp combined with BelowMrp, and None
    /// stays 0 as the default.
    /// </summary>
    public enum EditApprovalChoice
    {
        None = 0,
        BelowDp = 1,
        BelowMrp = 2,
        BelowDpOrMrp = 3,
    }

    [ObservableProperty]
    private EditApprovalChoice _editApproval = EditApprovalChoice.None;

    [ObservableProperty]
    private string _editApprovalInfo = "No edit required.";

    [ObservableProperty]
    private bool _editApprovalWarning;

    [ObservableProperty]
    private bool _purchaseRateAlertEnabled;
}
