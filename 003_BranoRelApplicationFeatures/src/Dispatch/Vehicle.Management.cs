/*
 * Declares vehicle records: a read model with the default driver's name, a tracking URL template
 * and a tracking URL, and a save payload without Id, DefaultDriverName or TrackingUrl.
 */
namespace BranoRel.Application.Features.Dispatch
{
    public record VehicleDto(
        Guid Id,
        string RegistrationNumber,
        string? VehicleType,
        Guid? DefaultDriverId,
        string? DefaultDriverName,
        bool IsActive,
        bool GpsEnabled,
        string? GpsDeviceId,
        string? GpsProvider,
        string? TrackingUrlTemplate,
        string? TrackingUrl
    );

    /// <summary>
    /// Unlike SaveDriverRequest, no parameter here has a default, so callers must supply IsActive.
    /// </summary>
    public record SaveVehicleRequest(
        string RegistrationNumber,
        string? VehicleType,
        Guid? DefaultDriverId,
        bool IsActive,
        bool GpsEnabled,
        string? GpsDeviceId,
        string? GpsProvider,
        string? TrackingUrlTemplate
    );
}
