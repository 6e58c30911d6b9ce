/*
 * A MediatR request for one branch's device snapshot, answered with a bool; the record below
 * carries the snapshot fields.
 */
using MediatR;

namespace BranoRel.Application.Features.BranchSync.HqDashboard;

/// <summary>The branch's own device-level snapshot, reported up to HQ.</summary>
public sealed record ReportBranchDeviceStatusCommand(
    Guid CompanyId,
    Guid BranchId,
    BranchDeviceStatusRequest Status) : IRequest<bool>;

/// <summary>
/// The three send counts are always present, while the text fields and last-sent time may be null.
/// </summary>
public sealed record BranchDeviceStatusRequest(
    string? AppVersion,
    string? MachineName,
    string? OsDescription,
    int PendingToSend,
    int FailedToSend,
    int StoppedToSend,
    bool OnHold,
    DateTimeOffset? LastSentAtUtc,
    string? LastProblem);
