using BranoRel.Domain.Common;
using BranoRel.Domain.Enums;
using BranoRel.Domain.ValueObjects;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Accounting;

/// <summary>
/// An account of the books (party, bank, cash, sales, tax ...), placed under one
/// <see cref="AccountGroup"/>, with its opening balance and side.
/// </summary>
public class Ledger : BaseAuditableEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }
    public string Name { get; private set; } = null!;
    /// <summary>Other names the ledger is found by, as one formatted string.</summary>
    public string? Alias { get; private set; }

    public Guid AccountGroupId { get; private set; }
    public AccountGroup AccountGroup { get; private set; } = null!;

    public decimal OpeningBalance { get; private set; }
    public BalanceType OpeningBalanceType { get; private set; }
    /// <summary>Trading role in the GP &amp; P&amp;L statement; None for ordinary ledgers.</summary>
    public LedgerClassification LedgerClassification { get; private set; }

    public bool IsBillWiseTrackingEnabled { get; private set; }
    public bool IsCostCentresApplicable { get; private set; }
    public bool IsInterestApplicable { get; private set; }
    public decimal? CreditLimit { get; private set; }
    public int? CreditPeriodDays { get; private set; }

    public string? Address { get; private set; }
    public string? State { get; private set; }
    public string? PinCode { get; private set; }
    public string? Gstin { get; private set; }
    public GstRegistrationType? GstRegistrationType { get; private set; }
    public string? Pan { get; private set; }
    public string? Email { get; private set; }
    public string? PhoneNumber { get; private set; }

    public string? BankName { get; private set; }
    public string? BankAccountNumber { get; private set; }
    public string? BankIfsc { get; private set; }
    public string? BankBranch { get; private set; }

    public bool IsTdsDeductable { get; private set; }
    public string? TdsSection { get; private set; }
    public decimal? TdsRatePercent { get; private set; }
    public bool IsTcsCollectable { get; private set; }
    public string? TcsSection { get; private set; }
    public decimal? TcsRatePercent { get; private set; }

    public string? ContactPerson { get; private set; }
    public string? Country { get; private set; }
    public string? Website { get; private set; }
    public string? Industry { get; private set; }
    public string? CrmStatus { get; private set; }
    public string? CustomerSubgroup { get; private set; }
    public string? AssignedExecutive { get; private set; }
    public Guid? AssignedExecutiveId { get; private set; }

    /// <summary>GST rate of a tax / sales / purchase ledger; null when none is set.</summary>
    public decimal? GstRatePercent { get; private set; }

    /// <summary>The sales route a party ledger is served on.</summary>
    public Guid? RouteId { get; private set; }

    /// <summary>The dealer's GPS pin; both set or both null.</summary>
    public decimal? Latitude { get; private set; }
    public decimal? Longitude { get; private set; }
    public int? GpsAccuracyMetres { get; private set; }
    public DateTimeOffset? GpsUpdatedAtUtc { get; private set; }
    public string? GpsUpdatedBy { get; private set; }

    /// <summary>The external Tally GUID of the ledger, capped at 64 characters.</summary>
    public string? TallyGuid { get; private set; }

    public bool IsActive { get; private set; } = true;

    private Ledger() { }

    public Ledger(Guid companyId, string name, Guid accountGroupId, decimal openingBalance, BalanceType openingType)
    {
        CompanyId = Guard.AgainstEmpty(companyId, nameof(companyId));
        Name = Guard.AgainstNullOrWhiteSpace(name, nameof(name));
        AccountGroupId = Guard.AgainstEmpty(accountGroupId, nameof(accountGroupId));
        SetOpeningBalance(openingBalance, openingType);
    }

    public void Rename(string name) => Name = Guard.AgainstNullOrWhiteSpace(name, nameof(name));

    public void MoveToGroup(Guid accountGroupId) => AccountGroupId = Guard.AgainstEmpty(accountGroupId, nameof(accountGroupId));

    /// <summary>The amount is stored as given; the side says whether it is a debit or a credit.</summary>
    public void SetOpeningBalance(decimal openingBalance, BalanceType openingType)
    {
        OpeningBalance = openingBalance;
        OpeningBalanceType = openingType;
    }

    public void Activate() => IsActive = true;
    public void Deactivate() => IsActive = false;

    /// <summary>Stamps the external Tally GUID, trimmed; blank clears it, longer input is cut to 64 characters.</summary>
    public void SetTallyGuid(string? tallyGuid)
    {
        var trimmed = tallyGuid?.Trim();
        TallyGuid = string.IsNullOrEmpty(trimmed) ? null : trimmed.Length > 64 ? trimmed[..64] : trimmed;
    }

    /// <summary>Puts the party under a salesman (id and display name); null clears both.</summary>
    public void AssignExecutive(Guid? salesmanId, string? salesmanName)
    {
        AssignedExecutiveId = salesmanId;
        AssignedExecutive = salesmanId.HasValue ? salesmanName : null;
    }

    /// <summary>
    /// Pins the dealer on the map. An out-of-range coordinate throws an <see cref="ArgumentException"/>
    /// before anything is stored.
    /// </summary>
    public void SetLocation(decimal latitude, decimal longitude, int? accuracyMetres, string? updatedBy, DateTimeOffset updatedAtUtc)
    {
        var (checkedLatitude, checkedLongitude) = GeoPoint.Check(latitude, longitude);
        Latitude = checkedLatitude;
        Longitude = checkedLongitude;
        GpsAccuracyMetres = accuracyMetres;
        GpsUpdatedBy = updatedBy;
        GpsUpdatedAtUtc = updatedAtUtc;
    }

    /// <summary>Removes the pin; clearing an already cleared pin is allowed.</summary>
    public void ClearLocation()
    {
        Latitude = null;
        Longitude = null;
        GpsAccuracyMetres = null;
        GpsUpdatedAtUtc = null;
        GpsUpdatedBy = null;
    }

    public void SetAlias(string? alias) => Alias = string.IsNullOrWhiteSpace(alias) ? null : alias.Trim();

    public void SetGstRatePercent(decimal? gstRatePercent) => GstRatePercent = gstRatePercent;

    public void ConfigureBehaviour(bool isBillWiseTrackingEnabled, bool isCostCentresApplicable, bool isInterestApplicable,
                                   decimal? creditLimit, int? creditPeriodDays)
    {
        IsBillWiseTrackingEnabled = isBillWiseTrackingEnabled;
        IsCostCentresApplicable = isCostCentresApplicable;
        IsInterestApplicable = isInterestApplicable;
        CreditLimit = creditLimit;
        CreditPeriodDays = creditPeriodDays;
    }

    public void SetPartyDetails(string? address, string? state, string? pinCode, string? gstin,
                                GstRegistrationType? gstRegistrationType, string? pan, string? email, string? phoneNumber)
    {
        Address = address;
        State = state;
        PinCode = pinCode;
        Gstin = gstin;
        GstRegistrationType = gstRegistrationType;
        Pan = pan;
        Email = email;
        PhoneNumber = phoneNumber;
    }

    public void SetBankDetails(string? bankName, string? bankAccountNumber, string? bankIfsc, string? bankBranch)
    {
        BankName = bankName;
        BankAccountNumber = bankAccountNumber;
        BankIfsc = bankIfsc;
        BankBranch = bankBranch;
    }

    public void SetTdsTcsConfig(bool isTdsDeductable, string? tdsSection, decimal? tdsRatePercent,
                                bool isTcsCollectable, string? tcsSection, decimal? tcsRatePercent)
    {
        IsTdsDeductable = isTdsDeductable;
        TdsSection = tdsSection;
        TdsRatePercent = tdsRatePercent;
        IsTcsCollectable = isTcsCollectable;
        TcsSection = tcsSection;
        TcsRatePercent = tcsRatePercent;
    }

    public void SetCrmAndMarketFields(string? contactPerson, string? country, string? website, string? industry,
                                      string? crmStatus, string? customerSubgroup, string? assignedExecutive, Guid? assignedExecutiveId)
    {
        ContactPerson = contactPerson;
        Country = country;
        Website = website;
        Industry = industry;
        CrmStatus = crmStatus;
        CustomerSubgroup = customerSubgroup;
        AssignedExecutive = assignedExecutive;
        AssignedExecutiveId = assignedExecutiveId;
    }

    public void SetRoute(Guid? routeId) => RouteId = routeId;
}
