/*
 * Carries one branch's status summary: activation state, last sync time, pending outbox count and
 * online flag.
 */
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Branches.Dtos;

public record BranchStatusOverviewDto(
    Guid BranchId,
    string BranchCode,
    string BranchName,
    bool IsActive,
    BranchActivationStatus ActivationStatus,
    DateTimeOffset? LastSyncAtUtc,
    int PendingOutboxCount,
    bool IsOnline);
