namespace BranoRel.Application.Features.BranchSync.HqDashboard;

/// <summary>
/// DTO ملخّص جاهز للعرض (قائمة اتصالات الفروع).
/// </summary>
public sealed record BranchConnectivitySummaryDto(
    DateTimeOffset CheckedAtUtc,
    string? LatestVersion,
    int Online,
    int Late,
    int Offline,
    int NeverConnected,
    int NeedAttention,
    IReadOnlyList<BranchConnectivityDto> Branches);
