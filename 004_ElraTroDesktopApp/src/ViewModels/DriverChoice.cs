using BranoRel.Application.Features.Dispatch;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// A combo option for Assign Trip's driver picker — <see cref="Driver"/> non-null = a saved
/// driver; <see cref="Typed"/> = free-text entry for a driver without a profile, matching the
/// vehicle picker's "(type below)" option.
/// </summary>
public sealed record DriverChoice(DriverDto? Driver)
{
    /// <summary>
    /// This is the single shared sentinel. Records compare by value, so any choice with a null
    /// driver equals it.
    /// </summary>
    public static readonly DriverChoice Typed = new((DriverDto?)null);

    /// <summary>
    /// A blank phone leaves just the name, e.g. "Ravi (98450)" or "Ravi".
    /// </summary>
    public override string ToString() => Driver is null
        ? "(type below)"
        : string.IsNullOrWhiteSpace(Driver.PhoneNumber)
            ? Driver.Name
            : Driver.Name + " (" + Driver.PhoneNumber + ")";
}
