namespace BranoRel.Application.Features.BranchSync.HqDashboard;

/// <summary>
/// Per-device connectivity signal:
/// whether the device is reporting (LAST SEEN), its app version, whether uploads
/// are landing (LAST SENT) and what is waiting / failing for that device.
/// </summary>
public sealed record BranchDeviceConnectivityDto(
    Guid CredentialId,
    string DeviceLabel,
    string? MachineName,
    string? AppVersion,
    bool IsOutdated,
    string? OsDescription,
    DateTimeOffset? LastSeenAtUtc,
    DateTimeOffset? ReportedAtUtc,
    DateTimeOffset? LastSentAtUtc,
    int PendingToSend,
    int FailedToSend,
    int StoppedToSend,
    bool OnHold,
    string? LastProblem,
    string State);
