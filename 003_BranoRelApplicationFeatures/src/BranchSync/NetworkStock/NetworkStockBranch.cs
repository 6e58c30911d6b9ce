/*
 * Immutable value record describing one branch: identity, headquarters flag, and optional city,
 * phone and last sync time.
 */
namespace BranoRel.Application.Features.BranchSync.NetworkStock;

public sealed record NetworkStockBranch(
    Guid BranchId,
    string BranchCode,
    string BranchName,
    bool IsHeadquarters,
    string? City,
    string? PhoneNumber,
    DateTimeOffset? LastSyncAtUtc);
