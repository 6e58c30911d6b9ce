/*
 * Immutable record carrying one branch recovery authorization: who authorized it, its expiry and
 * status, and the optional start, finish and voucher-count results of the recovery run.
 */
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.BranchSync;

public record BranchRecoveryAuthorizationDto(
    Guid Id,
    Guid BranchId,
    string Reason,
    string AuthorizedByName,
    DateTimeOffset AuthorizedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    string Status,
    bool IsOpen,
    string? StartedOnDevice,
    DateTimeOffset? StartedAtUtc,
    DateTimeOffset? FinishedAtUtc,
    int? RecoveredVouchers,
    int? NotRecoveredVouchers,
    string? ResultSummary);
