/*
 * Holds the bindable state for messaging credentials, payment gateway credentials, shift cash
 * rules, and a few invoice, costing and approval settings of the company settings view model. Each
 * field marked ObservableProperty gets a generated public property that raises change
 * notifications, so views bind to that property and not to the field.
 */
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
    /// <summary>
    /// Entered keys and their masked forms are separate properties, so each holds its own value
    /// independently.
    /// </summary>
    [ObservableProperty] private string _newSmsApiKey = string.Empty;
    [ObservableProperty] private string _newWhatsappApiKey = string.Empty;
    [ObservableProperty] private string _smsApiKeyMasked = string.Empty;
    [ObservableProperty] private string _whatsappApiKeyMasked = string.Empty;

    /// <summary>
    /// Starts as "Razorpay" instead of empty, so the provider name is set until something replaces
    /// it.
    /// </summary>
    [ObservableProperty] private string _paymentGatewayProviderName = "Razorpay";
    [ObservableProperty] private string _paymentGatewayKeyId = string.Empty;
    [ObservableProperty] private string _newPaymentGatewayKeySecret = string.Empty;
    [ObservableProperty] private string _newPaymentGatewayWebhookSecret = string.Empty;
    [ObservableProperty] private string _paymentGatewayKeySecretMasked = string.Empty;
    [ObservableProperty] private string _paymentGatewayWebhookSecretMasked = string.Empty;

    /// <summary>
    /// Defaults to true, while the shift flags below default to false.
    /// </summary>
    [ObservableProperty] private bool _autoPrintOnPaymentApproval = true;

    [ObservableProperty]
    private bool _requireBlindCountOnShiftClose;

    [ObservableProperty]
    private bool _allowBillingOnlyInOpenShift;

    /// <summary>
    /// Both money values start at zero until assigned.
    /// </summary>
    [ObservableProperty]
    private decimal _defaultOpeningFloat;

    [ObservableProperty]
    private decimal _maxAllowedCashDifference;

    [ObservableProperty]
    private bool _portalBlockScreenshots;

    /// <summary>
    /// Starts as "UntilPaid"; because it is a plain string, not an enum, any text can be stored.
    /// </summary>
    [ObservableProperty]
    private string _invoiceLinkAvailability = "UntilPaid";

    [ObservableProperty]
    private string _costingInfo = "DP costing records SKU DP-Inc-VAT sums as the item's cost in CostingHistory.";

    /// <summary>
    /// Empty by default, unlike the costing text above it.
    /// </summary>
    [ObservableProperty]
    private string _costingComparisonInfo = string.Empty;

    /// <summary>
    /// Starts with a no-edit message and the warning flag off.
    /// </summary>
    [ObservableProperty]
    private string _editApprovalInfo = "No edit required.";

    [ObservableProperty]
    private bool _editApprovalWarning;

    [ObservableProperty]
    private bool _purchaseRateAlertEnabled;
}
