/*
 * Positional record that carries one branch's identity, activation state, sync schema version and
 * compatibility, last sync time, agent health, package, transaction and error counts, and last
 * sync error.
 */
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Branches.Queries;

public record BranchOperationHealthDto(
    Guid BranchId,
    string BranchCode,
    string BranchName,
    bool IsHeadquarters,
    BranchActivationStatus ActivationStatus,
    int SyncSchemaVersion,
    string SchemaCompatibilityStatus,
    DateTimeOffset? LastSyncAtUtc,
    string AgentHealthStatus,
    int PendingMasterPackagesCount,
    int IngestedTransactionsCount,
    int ErrorCount,
    string? LastSyncError);
