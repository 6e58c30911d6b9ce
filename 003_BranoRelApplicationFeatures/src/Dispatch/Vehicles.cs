namespace BranoRel.Application.Features.Dispatch;

using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

// ---------- Create / update one ----------

/// <summary>
/// Add a new vehicle, or update one (give its id). A registration already used by another
/// vehicle of the company is refused. Returns the saved vehicle.
/// </summary>
public record SaveVehicleCommand(Guid CompanyId, Guid? VehicleId, SaveVehicleRequest Vehicle) : IRequest<VehicleDto>, ICompanyScopedRequest;

public class SaveVehicleCommandValidator : AbstractValidator<SaveVehicleCommand>
{
    public SaveVehicleCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.Vehicle).NotNull();

        When(x => x.Vehicle is not null, () =>
        {
            RuleFor(x => x.Vehicle.RegistrationNumber).Must(r =>
                {
                    var norm = Vehicle.NormaliseRegistration(r).Length;
                    return norm is >= 4 and <= 15;
                })
                .WithMessage("Enter the vehicle's registration number (4 to 15 letters and digits).");
            RuleFor(x => x.Vehicle.VehicleType).MaximumLength(50);
            RuleFor(x => x.Vehicle.GpsDeviceId).MaximumLength(100);
            RuleFor(x => x.Vehicle.GpsProvider).MaximumLength(100);
            RuleFor(x => x.Vehicle.TrackingUrlTemplate).MaximumLength(500);

            // GPS tracking consistency — the tracking URL is built on the fly per vehicle, so
            // either a template that carries the device id, or a device id that is itself the
            // full link, must be configured when tracking is on.
            RuleFor(x => x.Vehicle).Must(v =>
                    VehicleTracking.Validate(v.GpsEnabled, v.GpsDeviceId, v.TrackingUrlTemplate) is null)
                .WithMessage(x => VehicleTracking.Validate(
                    x.Vehicle.GpsEnabled, x.Vehicle.GpsDeviceId, x.Vehicle.TrackingUrlTemplate) ?? string.Empty);
        });
    }
}

public class SaveVehicleCommandHandler : IRequestHandler<SaveVehicleCommand, VehicleDto>
{
    private readonly IApplicationDbContext _db;
    public SaveVehicleCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<VehicleDto> Handle(SaveVehicleCommand request, CancellationToken ct)
    {
        var r = request.Vehicle;

        // Normalised for the query, so it matches the stored form of the registration.
        var reg = Vehicle.NormaliseRegistration(r.RegistrationNumber);

        // The check and the stored value both use the normalised form, so spacing or case variants
        // of one registration collide here; on create VehicleId is null, so every company vehicle
        // counts.
        if (await _db.Vehicles.AnyAsync(v => v.CompanyId == request.CompanyId
                                          && v.Id != request.VehicleId
                                          && v.RegistrationNumber == reg, ct))
            throw new ConflictException($"Vehicle {reg} is already in the list.");

        string? driverName = null;
        // An empty Guid is treated as no driver; any other id must belong to the same company or
        // the save is refused before anything is written.
        if (r.DefaultDriverId is { } driverId && driverId != Guid.Empty)
        {
            var drv = await _db.Drivers.AsNoTracking()
                .FirstOrDefaultAsync(d => d.Id == driverId && d.CompanyId == request.CompanyId, ct)
                ?? throw new ValidationException("The driver chosen was not found.");
            driverName = drv.Name;
        }

        Vehicle row;
        // Lookups are scoped by company, so an id from another company reads as not found rather
        // than being updated.
        if (request.VehicleId is { } id)
        {
            row = await _db.Vehicles.FirstOrDefaultAsync(v => v.Id == id && v.CompanyId == request.CompanyId, ct)
                  ?? throw new NotFoundException(nameof(Vehicle), id);
        }
        else
        {
            // The registration is set again by Update below, so new and existing rows go through
            // the same assignment.
            row = new Vehicle(request.CompanyId, reg);
            _db.Vehicles.Add(row);
        }

        row.Update(reg, r.VehicleType, r.DefaultDriverId == Guid.Empty ? null : r.DefaultDriverId, r.IsActive,
                   r.GpsEnabled, r.GpsDeviceId, r.GpsProvider, r.TrackingUrlTemplate);

        await _db.SaveChangesAsync(ct);

        // Only the driver resolved above is passed in, so the returned DTO carries a name only
        // when a default driver was given and found.
        var names = driverName is not null && row.DefaultDriverId.HasValue
            ? new Dictionary<Guid, string> { [row.DefaultDriverId.Value] = driverName }
            : new Dictionary<Guid, string>();
        return GetVehiclesQueryHandler.ToDto(row, names);
    }
}

// ---------- Delete one ----------

/// <summary>
/// Delete a vehicle. Returns nothing; the row is soft-deleted.
/// </summary>
public record DeleteVehicleCommand(Guid CompanyId, Guid VehicleId) : IRequest, ICompanyScopedRequest;

public class DeleteVehicleCommandHandler : IRequestHandler<DeleteVehicleCommand>
{
    private readonly IApplicationDbContext _db;
    public DeleteVehicleCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task Handle(DeleteVehicleCommand request, CancellationToken ct)
    {
        var row = await _db.Vehicles.FirstOrDefaultAsync(
                      v => v.Id == request.VehicleId && v.CompanyId == request.CompanyId, ct)
                  ?? throw new NotFoundException(nameof(Vehicle), request.VehicleId);
        // The row stays in the table; the registration check above does not filter on IsDeleted.
        row.IsDeleted = true;
        row.DeletedAtUtc = DateTimeOffset.UtcNow;
        await _db.SaveChangesAsync(ct);
    }
}

// ---------- GPS tracking URL ----------

/// <summary>
/// Builds a vehicle's GPS tracking page URL. The tracking URL template can carry the
/// placeholders {deviceId} and {imei} (both the device id) and {vehicle} (the registration
/// number); when the template is blank the device id field itself holds the full URL.
/// Returns null when tracking is off, when a device id is needed but missing, or when no
/// valid URL could be formed.
/// </summary>
public static class VehicleTracking
{
    /// <summary>The placeholders a tracking URL template can carry.</summary>
    public static readonly string[] Placeholders = { "{deviceId}", "{imei}", "{vehicle}" };

    public static string? BuildUrl(bool gpsEnabled, string? deviceId, string? urlTemplate, string registrationNumber)
    {
        if (!gpsEnabled) return null;

        // Whitespace-only device ids count as absent, matching the hasDevice test in Validate.
        var device = string.IsNullOrWhiteSpace(deviceId) ? null : deviceId.Trim();

        if (!string.IsNullOrWhiteSpace(urlTemplate))
        {
            var template = urlTemplate.Trim();
            // A template with a device-id placeholder can't produce a working tracking link
            // without the device id — better to admit no tracking than produce garbage.
            if ((ContainsIgnoreCase(template, "{deviceId}") || ContainsIgnoreCase(template, "{imei}")) && device is null)
                return null;

            // Each value is URL-escaped, so a registration like "AB 12" becomes "AB%2012" in the
            // link.
            var built = ReplaceIgnoreCase(
                            ReplaceIgnoreCase(
                                ReplaceIgnoreCase(template, "{deviceId}", Uri.EscapeDataString(device ?? string.Empty)),
                                "{imei}", Uri.EscapeDataString(device ?? string.Empty)),
                            "{vehicle}", Uri.EscapeDataString(registrationNumber));
            // The filled template must still parse as an absolute http or https address, or no
            // link is returned.
            return IsWebAddress(built) ? built : null;
        }

        // No template: the device id field itself holds the full link.
        return device is not null && IsWebAddress(device) ? device : null;
    }

    public static string? BuildUrl(Vehicle v) =>
        BuildUrl(v.GpsEnabled, v.GpsDeviceId, v.TrackingUrlTemplate, v.RegistrationNumber);

    /// <summary>True when the value is an absolute http(s) address.</summary>
    public static bool IsWebAddress(string value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
        (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);

    /// <summary>
    /// The validation behind SaveVehicleCommandValidator. Returns null when the GPS settings
    /// are coherent (also when tracking is off), otherwise the reason.
    /// </summary>
    public static string? Validate(bool gpsEnabled, string? deviceId, string? urlTemplate)
    {
        if (!gpsEnabled) return null; // tracking off → nothing to hold up a save

        var hasTemplate = !string.IsNullOrWhiteSpace(urlTemplate);
        var hasDevice = !string.IsNullOrWhiteSpace(deviceId);
        if (!hasTemplate && !hasDevice)
            return "To track this vehicle, enter the GPS device id and the tracking link of your GPS platform (or turn tracking off).";

        if (hasTemplate)
        {
            var template = urlTemplate!.Trim();
            // Probe with all placeholders filled so any well-formed use builds something.
            var probe = ReplaceIgnoreCase(
                ReplaceIgnoreCase(
                    ReplaceIgnoreCase(template, "{deviceId}", "DEVICE"),
                    "{imei}", "DEVICE"),
                "{vehicle}", "VEHICLE");
            if (!IsWebAddress(probe))
                return "The tracking link must be a web address starting with https:// (or http://).";
            // The address check comes first, so a malformed template reports that before a missing
            // device id.
            if ((ContainsIgnoreCase(template, "{deviceId}") || ContainsIgnoreCase(template, "{imei}")) && !hasDevice)
                return "The tracking link uses the device id, so enter the GPS device id too.";
            return null;
        }

        // No template: the device id field must itself be the full tracking link.
        return IsWebAddress(deviceId!) ? null
            : "Without a tracking link template, the GPS device field must itself be the full tracking link (https://...). Otherwise enter the template of your GPS platform.";
    }

    private static bool ContainsIgnoreCase(string s, string part) =>
        s.Contains(part, StringComparison.OrdinalIgnoreCase);

    private static string ReplaceIgnoreCase(string s, string find, string with) =>
        s.Replace(find, with, StringComparison.OrdinalIgnoreCase);
}
