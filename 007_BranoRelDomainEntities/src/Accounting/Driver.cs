/*
 * Keeps a company's driver: name, phone, licence number and active flag. The constructor checks
 * the company id and then hands everything else to Update, so creating and editing share one set
 * of checks and normalization.
 */
using BranoRel.Domain.Common;

namespace BranoRel.Domain.Entities.Accounting;

/// <summary>
/// A person who drives a delivery vehicle.
/// </summary>
public class Driver : BaseAuditableEntity, ICompanyScoped
{
    public const int MaxNameLength = 100;
    public const int MaxPhoneLength = 20;
    public const int MaxLicenseLength = 30;

    public Guid CompanyId { get; private set; }
    public string Name { get; private set; } = string.Empty;
    public string? PhoneNumber { get; private set; }
    public string? LicenseNumber { get; private set; }
    public bool IsActive { get; private set; } = true;

    private Driver() { }

    public Driver(Guid companyId, string name, string? phoneNumber, string? licenseNumber, bool isActive = true)
    {
        if (companyId == Guid.Empty) throw new ArgumentException("Company is required.", nameof(companyId));
        CompanyId = companyId;
        // A blank name therefore throws from the constructor too, after CompanyId has been
        // assigned.
        Update(name, phoneNumber, licenseNumber, isActive);
    }

    public void Update(string name, string? phoneNumber, string? licenseNumber, bool isActive)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("The driver's name is required.", nameof(name));
        Name = name.Trim();
        PhoneNumber = string.IsNullOrWhiteSpace(phoneNumber) ? null : phoneNumber.Trim();
        // Blank input is stored as null. Anything else is trimmed and upper-cased with invariant
        // rules, so " ab12 " is stored as "AB12".
        LicenseNumber = string.IsNullOrWhiteSpace(licenseNumber) ? null : licenseNumber.Trim().ToUpperInvariant();
        IsActive = isActive;
    }
}
