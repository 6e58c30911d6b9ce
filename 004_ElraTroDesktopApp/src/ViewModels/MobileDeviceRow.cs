using BranoRel.Application.Features.Licensing;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>A registered mobile device as listed on the devices page: who used it last, or when it was removed.</summary>
public sealed class MobileDeviceRow
{
    /// <summary>
    /// Built once from the DTO; Detail does not change if the device is later removed or used
    /// again, so a fresh row is needed.
    /// </summary>
    public MobileDeviceRow(MobileDeviceDto d)
    {
        Id = d.Id;
        Name = d.Name;
        IsActive = d.IsActive;
        // A removed device shows when and by whom; a missing removal time leaves the date blank.
        // An active one shows its last user, or "Signed in" when none is recorded.
        Detail = !d.IsActive
            ? $"Removed {d.RemovedAtUtc?.ToLocalTime():dd-MMM-yyyy HH:mm}{(string.IsNullOrWhiteSpace(d.RemovedBy) ? "" : " by " + d.RemovedBy)}"
            : $"{(string.IsNullOrWhiteSpace(d.LastUserName) ? "Signed in" : d.LastUserName)}  ·  last used {d.LastSeenUtc.ToLocalTime():dd-MMM-yyyy HH:mm}";
    }

    public Guid Id { get; }
    public string Name { get; }
    public bool IsActive { get; }
    public bool IsRemoved => !IsActive;
    public string Detail { get; }
}
