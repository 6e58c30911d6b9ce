/*
 * Immutable record describing one device credential of a branch; last-seen time, revocation time
 * and revocation reason may be null.
 */
namespace BranoRel.Application.Features.Branches.Dtos;

public record BranchCredentialDto(
    Guid Id,
    Guid BranchId,
    string BranchCode,
    string DeviceIdentifier,
    string DeviceLabel,
    bool IsActive,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? LastSeenAtUtc,
    DateTimeOffset? RevokedAtUtc,
    string? RevocationReason);
