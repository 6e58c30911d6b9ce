/*
 * Record of an enrollment result, pairing company and branch identity with a credential's id,
 * secret and device; NumberPrefix and NumberSuffix default to null.
 */
namespace BranoRel.Application.Features.Branches.Dtos;

public record BranchEnrollmentResultDto(
    Guid CompanyId,
    string CompanyName,
    Guid BranchId,
    string BranchCode,
    string BranchName,
    Guid CredentialId,
    string CredentialSecret,
    string DeviceIdentifier,
    string DeviceLabel,
    string? NumberPrefix = null,
    string? NumberSuffix = null);
