/*
 * Positional records that carry branch, branch site and branch enrollment challenge data, each
 * getting init-only properties and value-based equality from the record syntax.
 */
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Branches.Dtos;

/// <summary>
/// NumberPrefix and NumberSuffix are the only optional parameters; they default to null, so callers
/// can leave them out.
/// </summary>
public record BranchDto(
    Guid Id,
    Guid CompanyId,
    string BranchCode,
    string BranchName,
    string? Address,
    string? City,
    string? State,
    string? Pincode,
    string? PhoneNumber,
    string? Email,
    string? Gstin,
    bool IsHeadquarters,
    bool IsActive,
    BranchActivationStatus ActivationStatus,
    DateTimeOffset? LastSyncAtUtc,
    int SyncSchemaVersion,
    Guid? InstallationId,
    int SiteCount,
    string? NumberPrefix = null,
    string? NumberSuffix = null);

public record BranchSiteDto(
    Guid Id,
    Guid BranchId,
    string SiteCode,
    string SiteName,
    string? Description,
    bool IsActive);

/// <summary>
/// Carries the target branch's code and name alongside its id.
/// </summary>
public record BranchEnrollmentChallengeDto(
    Guid ChallengeId,
    Guid BranchId,
    string BranchCode,
    string BranchName,
    string ChallengeCode,
    DateTimeOffset ExpiresAtUtc,
    int MaxAttempts);
