using BranoRel.Domain.Common;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Accounting;

/// <summary>
/// Aggregate root for a company's settings. Every mutator replaces whole groups of fields at once,
/// so callers must pass the current value of anything they mean to keep, except secrets, which
/// follow the null-keeps rule noted on each method.
/// </summary>
public class Company : BaseAuditableEntity
{
    public string Name { get; private set; } = null!;
    public string? MailingName { get; private set; }
    public string? Address { get; private set; }
    public string? State { get; private set; }
    /// <summary>
    /// Defaults apply only to a newly constructed company; UpdateProfile later stores whatever
    /// country is passed, including null.
    /// </summary>
    public string Country { get; private set; } = "India";
    public string BaseCurrencySymbol { get; private set; } = "₹";
    public string BaseCurrencyCode { get; private set; } = "INR";
    public string? PinCode { get; private set; }
    public string? PhoneNumber { get; private set; }
    public string? Email { get; private set; }
    public string? Gstin { get; private set; }
    public string? Pan { get; private set; }
    public string? Tan { get; private set; }
    public string? Cin { get; private set; }
    public DateOnly BooksBeginningFrom { get; private set; }
    public DateOnly CurrentFinancialYearFrom { get; private set; }
    public bool IsGstEnabled { get; private set; }
    public bool IsTdsEnabled { get; private set; }
    public bool IsTcsEnabled { get; private set; }
    public bool IsPayrollEnabled { get; private set; }
    public bool IsCostCentresEnabled { get; private set; }
    public bool IsBatchTrackingEnabled { get; private set; }
    public bool IsMultiCurrencyEnabled { get; private set; }
    public bool IsActive { get; private set; } = true;
    public string? LogoPath { get; private set; }
    public bool IsGroup { get; private set; }

    /// <summary>
    /// Free text, not an enum; ConfigureCompliance falls back to "Monthly" for blank input but
    /// stores any other string unchecked.
    /// </summary>
    public string GstFilingFrequency { get; private set; } = "Monthly";
    public bool IsEInvoiceApplicable { get; private set; }
    public bool IsEWayBillApplicable { get; private set; }
    public string PosPrintProfile { get; private set; } = "Thermal80";
    public string SalesPrintProfile { get; private set; } = "A4";
    public string? GspProviderName { get; private set; }
    public string? GspApiKey { get; private set; }
    /// <summary>
    /// Starts in Sandbox so a new company does not point filing calls at the live environment until
    /// it is changed.
    /// </summary>
    public GstFilingEnvironment GstFilingEnvironment { get; private set; } = GstFilingEnvironment.Sandbox;
    public string? GspApiSecret { get; private set; }
    public string? EInvoiceUsername { get; private set; }
    public string? EInvoicePassword { get; private set; }
    public string? EWayBillUsername { get; private set; }
    public string? EWayBillPassword { get; private set; }
    public string? GstrPortalUsername { get; private set; }

    public string? BankName { get; private set; }
    public string? BankAccountNumber { get; private set; }
    public string? BankIfsc { get; private set; }
    public string? BankBranch { get; private set; }
    public string? UpiId { get; private set; }
    public string? UpiPayeeName { get; private set; }

    public string? SmsProviderName { get; private set; }
    public string? SmsApiKey { get; private set; }
    public string? SmsSenderId { get; private set; }
    public string? WhatsappProviderName { get; private set; }
    public string? WhatsappApiKey { get; private set; }
    public string? WhatsappPhoneNumberId { get; private set; }
    public bool WhatsappNotificationsEnabled { get; private set; }

    public string? PaymentGatewayProviderName { get; private set; }
    public string? PaymentGatewayKeyId { get; private set; }
    public string? PaymentGatewayKeySecret { get; private set; }
    public string? PaymentGatewayWebhookSecret { get; private set; }
    public bool AutoPrintOnPaymentApproval { get; private set; }


	    /// <summary>
	    /// The period's financial basis: <c>false</c> = accounts-first, <c>true</c> = stock-first (valuation and cost of
	    /// sales from the stock ledger). Null until the period's basis is chosen.
	    /// </summary>
	    public bool? UseStockLedgerForFinancials { get; private set; }

	    /// <summary>Set the period's financial basis.</summary>
	    public void SetStockBasis(bool? useStockLedger) => UseStockLedgerForFinancials = useStockLedger;

	    /// <summary>The period's stock costing policy. Null means the company has not chosen a method.</summary>
	    public StockCostingMethod? StockCostingMethod { get; private set; }

	    /// <summary>Set the period's stock costing policy.</summary>
	    public void SetStockCostingMethod(StockCostingMethod? method)
	    {
	        // Enum.IsDefined guards against integer casts such as (StockCostingMethod)99 reaching
	        // storage; null stays allowed and means "not chosen".
	        if (method.HasValue && !Enum.IsDefined(method.Value))
	            throw new ArgumentOutOfRangeException(nameof(method), "Unknown stock costing method.");
	        StockCostingMethod = method;
	    }

	    // ---------------- Margin / manufacturing costing ----------------

	    /// <summary>
	    /// How a sale line's estimated cost is derived on the margin view. Null = not yet chosen.
	    /// </summary>
	    public MarginCostingMethod? MarginCostingMethod { get; private set; }

	    /// <summary>How a produced item's production cost is priced for the margin view. Null = not yet chosen.</summary>
	    public ProductionCostBasis? ProductionCostBasis { get; private set; }

	    /// <summary>Record both margin-costing policies.</summary>
	    public void SetMarginCosting(MarginCostingMethod? method, ProductionCostBasis? productionCost)
	    {
	        // Both values are checked before either is assigned, so a bad second argument leaves
	        // the first policy unchanged too.
	        if (method.HasValue && !Enum.IsDefined(method.Value))
	            throw new ArgumentOutOfRangeException(nameof(method), "Unknown margin costing method.");
	        if (productionCost.HasValue && !Enum.IsDefined(productionCost.Value))
	            throw new ArgumentOutOfRangeException(nameof(productionCost), "Unknown production cost basis.");
	        MarginCostingMethod = method;
	        ProductionCostBasis = productionCost;
	    }

	    // ---------------- Voucher purchase-rate alert ----------------

	    /// <summary>
	    /// Warn when a purchase rate deviates from the item's last saved purchase rate. Off by default.
	    /// </summary>
	    public bool PurchaseRateAlertEnabled { get; private set; }

	    /// <summary>Percentage threshold (0–100); alert only when the rate differs by more than this, either direction.</summary>
	    public decimal PurchaseRateAlertPercent { get; private set; }

	    /// <summary>
	    /// Per-event alert configuration as JSON. Null = never configured.
	    /// </summary>
	    public string? EntryAlertsJson { get; private set; }
	    /// <summary>
	    /// Blank or whitespace JSON is stored as null so "never configured" has a single
	    /// representation; the content itself is not parsed here.
	    /// </summary>
	    public void SetEntryAlerts(string? json) => EntryAlertsJson = string.IsNullOrWhiteSpace(json) ? null : json;

	    /// <summary>
	    /// Per-document WhatsApp delivery configuration as JSON. Null = never configured.
	    /// </summary>
	    public string? WhatsappDeliveryJson { get; private set; }
	    public void SetWhatsappDelivery(string? json) => WhatsappDeliveryJson = string.IsNullOrWhiteSpace(json) ? null : json;

	    /// <summary>
	    /// How much detail a customer sees on their document, as JSON. Null = never configured.
	    /// </summary>
	    public string? CustomerSharingJson { get; private set; }
	    public void SetCustomerSharing(string? json) => CustomerSharingJson = string.IsNullOrWhiteSpace(json) ? null : json;

	    /// <summary>
	    /// Percent is clamped into 0–100 and then rounded to 2 places, away from zero, so 150
	    /// becomes 100, -5 becomes 0 and 12.345 becomes 12.35.
	    /// </summary>
	    public void ConfigurePurchaseRateAlert(bool enabled, decimal percent)
	    {
	        PurchaseRateAlertEnabled = enabled;
	        PurchaseRateAlertPercent = Math.Round(Math.Clamp(percent, 0m, 100m), 2, MidpointRounding.AwayFromZero);
	    }

	    // ---------------- Sale/POS restrictions (S1) ----------------

	    /// <summary>Block a sale whose rate sits below the item's DP rate.</summary>
	    public bool RestrictSaleBelowDpPrice { get; private set; }

	    /// <summary>Block a sale of a stock item when stock cannot cover it.</summary>
	    public bool RestrictSaleOnInsufficientStock { get; private set; }

	    public void ConfigureSaleRestrictions(bool restrictSaleBelowDpPrice, bool restrictSaleOnInsufficientStock)
	    {
	        RestrictSaleBelowDpPrice = restrictSaleBelowDpPrice;
	        RestrictSaleOnInsufficientStock = restrictSaleOnInsufficientStock;
	    }

	    // ---------------- Sale/POS invoice edit approval (S2) ----------------

	    /// <summary>
	    /// Who unlocks a saved sale/POS invoice for editing
	    /// (see <see cref="InvoiceEditApprovalMode"/>).
	    /// </summary>
	    public InvoiceEditApprovalMode InvoiceEditApproval { get; private set; }

	    /// <summary>
	    /// An undefined mode value falls back to No instead of throwing, unlike the costing
	    /// setters, which reject unknown values.
	    /// </summary>
	    public void ConfigureInvoiceEditApproval(InvoiceEditApprovalMode mode)
	        => InvoiceEditApproval = Enum.IsDefined(mode) ? mode : InvoiceEditApprovalMode.Off;

	    // ---------------- Sale/POS invoice compliance (S3) ----------------

	    /// <summary>
	    /// Invoice-total threshold at/above which the e-way bill indicator trips. Default ₹50,000.
	    /// </summary>
	    public decimal EWayBillThreshold { get; private set; } = 50000m;

	    /// <summary>Block the sale save until the required e-way bill dispatch details are captured.</summary>
	    public bool RequireDispatchDetailsBeforeSave { get; private set; }

	    /// <summary>
	    /// Zero or negative thresholds reset to the ₹50,000 default instead of being stored, so the
	    /// indicator can never trip on every invoice.
	    /// </summary>
	    public void ConfigureInvoiceComplianceSettings(decimal eWayBillThreshold, bool requireDispatchDetailsBeforeSave)
	    {
	        EWayBillThreshold = eWayBillThreshold <= 0m ? 50000m : eWayBillThreshold;
	        RequireDispatchDetailsBeforeSave = requireDispatchDetailsBeforeSave;
	    }

	    // ---------------- POS / Cashier shift (S4) ----------------

	    /// <summary>Master switch for the POS cashier shift + day-close cash-control workflow.</summary>
	    public bool EnableCashierShiftAndDayClose { get; private set; }

	    /// <summary>Closing count is taken blind on shift close.</summary>
	    public bool RequireBlindCountOnShiftClose { get; private set; }

	    /// <summary>Allow billing only within an open shift.</summary>
	    public bool AllowBillingOnlyInOpenShift { get; private set; }

	    /// <summary>Company default opening cash float; never negative.</summary>
	    public decimal DefaultOpeningFloat { get; private set; }

	    /// <summary>
	    /// Cash-difference tolerance; never negative. Default ₹0.
	    /// </summary>
	    public decimal MaxAllowedCashDifference { get; private set; }

	    /// <summary>
	    /// Negative money amounts are floored at 0 and not rejected, so -100 becomes a float or
	    /// tolerance of 0.
	    /// </summary>
	    public void ConfigureCashShiftSettings(
	        bool enableCashierShiftAndDayClose,
	        bool requireOpeningFloat,
	        bool requireBlindCountOnShiftClose,
	        bool allowBillingOnlyInOpenShift,
	        decimal defaultOpeningFloat,
	        decimal maxAllowedCashDifference)
	    {
	        EnableCashierShiftAndDayClose = enableCashierShiftAndDayClose;
	        RequireOpeningFloat = requireOpeningFloat;
	        RequireBlindCountOnShiftClose = requireBlindCountOnShiftClose;
	        AllowBillingOnlyInOpenShift = allowBillingOnlyInOpenShift;
	        DefaultOpeningFloat = defaultOpeningFloat < 0m ? 0m : defaultOpeningFloat;
	        MaxAllowedCashDifference = maxAllowedCashDifference < 0m ? 0m : maxAllowedCashDifference;
	    }

    /// <summary>
    /// Defaults to true for new companies while the other shift flags default to false;
    /// ConfigureCashShiftSettings overwrites it.
    /// </summary>
    public bool RequireOpeningFloat { get; private set; } = true;

    private Company() { }

    /// <summary>
    /// Only the name is validated; the two dates are stored as given with no ordering check between
    /// them.
    /// </summary>
    public Company(string name, DateOnly booksBeginningFrom, DateOnly currentFinancialYearFrom)
    {
        Name = Guard.AgainstNullOrWhiteSpace(name, nameof(name));
        BooksBeginningFrom = booksBeginningFrom;
        CurrentFinancialYearFrom = currentFinancialYearFrom;
    }

    public void UpdateProfile(string name, string? mailingName, string? address, string? state, string country,
        string? pinCode, string? phoneNumber, string? email)
    {
        Name = Guard.AgainstNullOrWhiteSpace(name, nameof(name));
        MailingName = mailingName;
        Address = address;
        State = state;
        Country = country;
        PinCode = pinCode;
        PhoneNumber = phoneNumber;
        Email = email;
    }

    /// <summary>
    /// Unlike UpdateProfile and the constructor, Rename trims, so the two paths can store names
    /// differing only by surrounding whitespace.
    /// </summary>
    public void Rename(string name) => Name = Guard.AgainstNullOrWhiteSpace(name, nameof(name)).Trim();

    public void UpdateStatutoryDetails(string? gstin, string? pan, string? tan, string? cin)
    {
        Gstin = gstin;
        Pan = pan;
        Tan = tan;
        Cin = cin;
    }

    public void ConfigureFeatures(bool gst, bool tds, bool tcs, bool payroll, bool costCentres, bool batchTracking, bool multiCurrency)
    {
        IsGstEnabled = gst;
        IsTdsEnabled = tds;
        IsTcsEnabled = tcs;
        IsPayrollEnabled = payroll;
        IsCostCentresEnabled = costCentres;
        IsBatchTrackingEnabled = batchTracking;
        IsMultiCurrencyEnabled = multiCurrency;
    }

    public void ConfigureCompliance(string gstFilingFrequency, bool eInvoiceApplicable, bool eWayBillApplicable,
        string? gspProviderName, string? gspApiKey)
    {
        GstFilingFrequency = string.IsNullOrWhiteSpace(gstFilingFrequency) ? "Monthly" : gstFilingFrequency;
        IsEInvoiceApplicable = eInvoiceApplicable;
        IsEWayBillApplicable = eWayBillApplicable;
        GspProviderName = gspProviderName;
        // A null key means "not supplied this time" — keep the stored one instead
        // of silently wiping it. Only an explicit key saves a new value.
        if (gspApiKey is not null) GspApiKey = gspApiKey.Length == 0 ? null : gspApiKey;
    }

    /// <summary>
    /// The GST Filing settings: environment, provider API key and the filer's own logins for the government portals.
    /// Null secrets keep the stored value; a non-null value (even empty) replaces it.
    /// </summary>
    public void ConfigureGstFiling(
        GstFilingEnvironment environment,
        string? gspApiKey, string? gspApiSecret,
        string? eInvoiceUsername, string? eInvoicePassword,
        string? eWayBillUsername, string? eWayBillPassword,
        string? gstrPortalUsername)
    {
        GstFilingEnvironment = environment;
        // Same three-state secret rule as the secrets below and ConfigureCompliance.
        if (gspApiKey is not null) GspApiKey = gspApiKey.Length == 0 ? null : gspApiKey;
        if (gspApiSecret is not null) GspApiSecret = gspApiSecret.Length == 0 ? null : gspApiSecret;
        EInvoiceUsername = eInvoiceUsername;
        if (eInvoicePassword is not null) EInvoicePassword = eInvoicePassword.Length == 0 ? null : eInvoicePassword;
        EWayBillUsername = eWayBillUsername;
        if (eWayBillPassword is not null) EWayBillPassword = eWayBillPassword.Length == 0 ? null : eWayBillPassword;
        GstrPortalUsername = gstrPortalUsername;
    }

    public void ConfigurePrinting(string? bankName, string? bankAccountNumber, string? bankIfsc, string? bankBranch,
        string? upiId, string? upiPayeeName, string posPrintProfile, string salesPrintProfile)
    {
        BankName = bankName;
        BankAccountNumber = bankAccountNumber;
        BankIfsc = bankIfsc;
        BankBranch = bankBranch;
        UpiId = upiId;
        UpiPayeeName = upiPayeeName;
        // Blank print profiles fall back to the same defaults the properties start with, so a
        // profile is never empty.
        PosPrintProfile = string.IsNullOrWhiteSpace(posPrintProfile) ? "Thermal80" : posPrintProfile;
        SalesPrintProfile = string.IsNullOrWhiteSpace(salesPrintProfile) ? "A4" : salesPrintProfile;
    }

    /// <summary>
    /// Holding-company messaging defaults: fills any provider this company hasn't configured itself and never
    /// overwrites its own credentials. Returns whether anything changed.
    /// </summary>
    public bool AdoptHqMessaging(
        string? smsProviderName, string? smsApiKey, string? smsSenderId,
        string? whatsappProviderName, string? whatsappApiKey, string? whatsappPhoneNumberId,
        bool whatsappNotificationsEnabled)
    {
        // Each provider is adopted as a block only when this company lacks its own credentials and
        // the holding company supplies them, so a company's own SMS or WhatsApp setup is never
        // overwritten.
        var changed = false;
        if (string.IsNullOrWhiteSpace(SmsApiKey) && !string.IsNullOrWhiteSpace(smsApiKey))
        {
            SmsProviderName = smsProviderName;
            SmsApiKey = smsApiKey;
            SmsSenderId = smsSenderId;
            changed = true;
        }
        // WhatsApp needs both key and phone number id; a company missing either one takes the
        // holding company's full set, replacing any half it already had.
        if ((string.IsNullOrWhiteSpace(WhatsappApiKey) || string.IsNullOrWhiteSpace(WhatsappPhoneNumberId))
            && !string.IsNullOrWhiteSpace(whatsappApiKey) && !string.IsNullOrWhiteSpace(whatsappPhoneNumberId))
        {
            WhatsappProviderName = whatsappProviderName;
            WhatsappApiKey = whatsappApiKey;
            WhatsappPhoneNumberId = whatsappPhoneNumberId;
            WhatsappNotificationsEnabled = whatsappNotificationsEnabled;
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Third-party integration config. Pass null to a secret to leave the stored one untouched; an empty string
    /// clears it. Provider names/ids/toggles are always taken from the call as-is.
    /// </summary>
    public void ConfigureIntegrations(
        string? smsProviderName, string? smsApiKey, string? smsSenderId,
        string? whatsappProviderName, string? whatsappApiKey, string? whatsappPhoneNumberId, bool whatsappNotificationsEnabled,
        string? paymentGatewayProviderName, string? paymentGatewayKeyId, string? paymentGatewayKeySecret, string? paymentGatewayWebhookSecret,
        bool autoPrintOnPaymentApproval)
    {
        SmsProviderName = smsProviderName;
        // Same three-state secret rule as in ConfigureCompliance; the names, ids and toggles
        // around it are always overwritten, even with null.
        if (smsApiKey is not null) SmsApiKey = smsApiKey.Length == 0 ? null : smsApiKey;
        SmsSenderId = smsSenderId;

        WhatsappProviderName = whatsappProviderName;
        if (whatsappApiKey is not null) WhatsappApiKey = whatsappApiKey.Length == 0 ? null : whatsappApiKey;
        WhatsappPhoneNumberId = whatsappPhoneNumberId;
        WhatsappNotificationsEnabled = whatsappNotificationsEnabled;

        PaymentGatewayProviderName = paymentGatewayProviderName;
        PaymentGatewayKeyId = paymentGatewayKeyId;
        if (paymentGatewayKeySecret is not null) PaymentGatewayKeySecret = paymentGatewayKeySecret.Length == 0 ? null : paymentGatewayKeySecret;
        if (paymentGatewayWebhookSecret is not null) PaymentGatewayWebhookSecret = paymentGatewayWebhookSecret.Length == 0 ? null : paymentGatewayWebhookSecret;

        AutoPrintOnPaymentApproval = autoPrintOnPaymentApproval;
    }

    public void UpdateFinancialYearDates(DateOnly booksBeginningFrom, DateOnly currentFinancialYearFrom)
    {
        BooksBeginningFrom = booksBeginningFrom;
        CurrentFinancialYearFrom = currentFinancialYearFrom;
    }

    public void SetLogo(string path) => LogoPath = path;

    public void MarkAsGroup() => IsGroup = true;

    public void Deactivate() => IsActive = false;

    public void Activate() => IsActive = true;
}
