namespace BranoRel.Application.Features.BranchSync.HqDashboard;

/// <summary>
/// Connectivity status for a single branch: package flow health, last-seen signal
/// and the connectivity of each of its devices.
/// </summary>
public sealed record BranchConnectivityDto(
    Guid BranchId,
    string? BranchCode,
    string BranchName,
    bool IsHeadquarters,
    string ActivationStatus,
    string State,
    DateTimeOffset? LastSeenAtUtc,
    IReadOnlyList<BranchDeviceConnectivityDto> Devices,
    int NotAcceptedAtHq,
    int MasterPackagesWaiting,
    int MasterPackagesFailed,
    int HqVouchersWaiting,
    int HqVouchersFailed,
    int TransfersToDispatch,
    int TransfersToReceive);
