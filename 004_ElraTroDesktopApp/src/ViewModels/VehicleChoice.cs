using BranoRel.Application.Features.Dispatch;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// A combo option for Assign Trip's vehicle picker. <see cref="Vehicle"/> non-null = a
/// saved vehicle; <see cref="Typed"/> = free-text entry for an unregistered vehicle
/// (forklift, hired truck).
/// </summary>
public sealed record VehicleChoice(VehicleDto? Vehicle)
{
    /// <summary>
    /// This is the single shared sentinel. Records compare by value, so any choice with a null
    /// vehicle equals it.
    /// </summary>
    public static readonly VehicleChoice Typed = new((VehicleDto?)null);

    /// <summary>
    /// The combo shows this text. With no vehicle type, only the registration is shown, e.g. "KA01
    /// - Truck" or "KA01".
    /// </summary>
    public override string ToString() => Vehicle is null
        ? "(type below)"
        : string.IsNullOrWhiteSpace(Vehicle.VehicleType)
            ? Vehicle.RegistrationNumber
            : Vehicle.RegistrationNumber + " - " + Vehicle.VehicleType;
}
