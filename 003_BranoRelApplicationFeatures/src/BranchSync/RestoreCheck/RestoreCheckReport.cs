/*
 * Two positional records describe one restore check run: device, trigger, start and finish times,
 * outcome, voucher and package counts, and a text summary.
 */
namespace BranoRel.Application.Features.BranchSync.RestoreCheck;

public record RestoreCheckReportRequest(
    string Device, string Trigger,
    DateTimeOffset StartedAtUtc, DateTimeOffset FinishedAtUtc, string Outcome,
    int HqVouchers, int BranchVouchers, int Downloaded, int Updated,
    int DeletedAtBranch, int Resent, int Conflicts, int Remaining, int MasterPackages,
    string Summary);

/// <summary>
/// Same fields in the same order as the request, with a Guid Id placed first.
/// </summary>
public record BranchRestoreCheckDto(
    Guid Id, string Device, string Trigger,
    DateTimeOffset StartedAtUtc, DateTimeOffset FinishedAtUtc, string Outcome,
    int HqVouchers, int BranchVouchers, int Downloaded, int Updated,
    int DeletedAtBranch, int Resent, int Conflicts, int Remaining, int MasterPackages,
    string Summary);
