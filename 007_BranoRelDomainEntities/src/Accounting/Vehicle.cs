/*
 * Holds one company vehicle's registration, type, default driver and GPS fields; registration text
 * passes through NormaliseRegistration in both the constructor and Update, so stored numbers
 * compare as plain uppercase letters and digits.
 */
using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Accounting;

/// <summary>
/// One crew vehicle — its registration, type, default driver and optional
/// GPS tracking device details.
/// </summary>
public class Vehicle : BaseAuditableEntity, ICompanyScoped
{
    public const int MaxRegistrationLength = 15;
    public const int MinRegistrationLength = 4;
    public const int MaxTypeLength = 50;
    public const int MaxGpsDeviceIdLength = 100;
    public const int MaxGpsProviderLength = 100;
    public const int MaxTrackingTemplateLength = 500;

    public Guid CompanyId { get; private set; }

    public string RegistrationNumber { get; private set; } = string.Empty;

    public string? VehicleType { get; private set; }

    public Guid? DefaultDriverId { get; private set; }

    public bool IsActive { get; private set; } = true;

    public bool GpsEnabled { get; private set; }

    public string? GpsDeviceId { get; private set; }

    public string? GpsProvider { get; private set; }

    public string? TrackingUrlTemplate { get; private set; }

    private Vehicle() { } // EF Core

    public Vehicle(Guid companyId, string registrationNumber)
    {
        // A vehicle without a company is rejected up front, before the registration is normalised.
        if (companyId == Guid.Empty)
            throw new ArgumentException("Company is required.", nameof(companyId));

        CompanyId = companyId;
        RegistrationNumber = NormaliseRegistration(registrationNumber);
    }

    /// <summary>
    /// Registration numbers compare and display UPPER CASE and alphanumeric
    /// only ("mh 12 ab1234" and "MH12AB1234" are the same truck).
    /// </summary>
    public static string NormaliseRegistration(string? value) =>
        new string((value ?? string.Empty).Where(char.IsLetterOrDigit)
                                           .Select(char.ToUpperInvariant).ToArray());

    public void Update(
        string registrationNumber,
        string? vehicleType,
        Guid? defaultDriverId,
        bool isActive,
        bool gpsEnabled,
        string? gpsDeviceId,
        string? gpsProvider,
        string? trackingUrlTemplate)
    {
        // Length is checked after normalising, so separators don't count: "MH-1" becomes "MH1",
        // three characters, below MinRegistrationLength of 4, and throws; a null or blank value
        // normalises to "" and throws the same way.
        string normalised = NormaliseRegistration(registrationNumber);
        if (normalised.Length < MinRegistrationLength)
            throw new ArgumentException("Enter the vehicle's registration number.", nameof(registrationNumber));
        RegistrationNumber = normalised;

        VehicleType = string.IsNullOrWhiteSpace(vehicleType) ? null : vehicleType.Trim();
        // An empty Guid is treated as no driver, so callers may send Guid.Empty to clear the
        // default driver.
        DefaultDriverId = defaultDriverId == Guid.Empty ? null : defaultDriverId;
        IsActive = isActive;
        GpsEnabled = gpsEnabled;
        // Blank optional text becomes null rather than an empty string, and other values are
        // trimmed; the GPS fields are stored whether or not GpsEnabled is set.
        GpsDeviceId = string.IsNullOrWhiteSpace(gpsDeviceId) ? null : gpsDeviceId.Trim();
        GpsProvider = string.IsNullOrWhiteSpace(gpsProvider) ? null : gpsProvider.Trim();
        TrackingUrlTemplate = string.IsNullOrWhiteSpace(trackingUrlTemplate) ? null : trackingUrlTemplate.Trim();
    }
}
