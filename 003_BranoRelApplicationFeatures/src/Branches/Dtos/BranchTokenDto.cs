/*
 * Record carrying an access token, its expiry, and the company and branch it covers; prefix,
 * suffix and policy JSON default to null.
 */
namespace BranoRel.Application.Features.Branches.Dtos;

public record BranchTokenDto(
    string AccessToken,
    DateTimeOffset ExpiresAtUtc,
    Guid CompanyId,
    Guid BranchId,
    string BranchCode,
    string BranchName,
    string? NumberPrefix = null,
    string? NumberSuffix = null,
    string? PolicyJson = null);
