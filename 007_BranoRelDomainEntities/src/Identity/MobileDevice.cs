using BranoRel.Domain.Common;

namespace BranoRel.Domain.Entities.Identity;

/// <summary>
/// A phone/device that has logged into BranoRel, tracked for admin control.
/// Removing a device is soft and reversible via <see cref="Allow"/>.
/// </summary>
public class MobileDevice : BaseEntity
{
    public string DeviceKey { get; private set; } = null!;
    public string Name { get; private set; } = null!;
    public Guid? LastUserId { get; private set; }
    /// <summary>
    /// Empty until the first Seen call; these empty defaults avoid null strings in storage.
    /// </summary>
    public string LastUserName { get; private set; } = "";
    public DateTimeOffset FirstSeenUtc { get; private set; }
    public DateTimeOffset LastSeenUtc { get; private set; }
    public DateTimeOffset? RemovedAtUtc { get; private set; }
    public string RemovedBy { get; private set; } = "";

    public bool IsActive => RemovedAtUtc == null;

    private MobileDevice() { }

    public MobileDevice(string deviceKey, string name, DateTimeOffset now)
    {
        DeviceKey = deviceKey;
        // Trimmed and cut to 120 characters, so an empty name becomes "Mobile device".
        Name = Clip(name, 120, "Mobile device");
        FirstSeenUtc = now;
        LastSeenUtc = now;
    }

    /// <summary>Record a (re)validation — updates last seen + last user; refreshes the name when provided.</summary>
    public void Seen(Guid userId, string userName, string? name, DateTimeOffset now)
    {
        LastUserId = userId;
        LastUserName = Clip(userName, 150, "");
        // A blank name keeps the current one, and the fallback is the existing Name.
        if (!string.IsNullOrWhiteSpace(name)) Name = Clip(name, 120, Name);
        LastSeenUtc = now;
    }

    public void Remove(string by, DateTimeOffset now)
    {
        RemovedAtUtc = now;
        RemovedBy = Clip(by, 150, "");
    }

    public void Allow()
    {
        RemovedAtUtc = null;
        RemovedBy = "";
    }

    private static string Clip(string? s, int max, string fallback)
    {
        var v = (s ?? "").Trim();
        if (v.Length == 0) return fallback;
        // Cuts to the first max characters, e.g. a 130-character name keeps 120.
        return v.Length <= max ? v : v[..max];
    }
}
