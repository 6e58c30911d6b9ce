using System;

namespace BranoRel.Application.Features.TallyImport.Dtos;

/// <summary>
/// DTO for license validation status.
/// </summary>
public record TallyLicenseStatusDto(
    bool IsValid,
    string? CompanyId,
    string? CompanyName,
    string LicenseStatus,
    bool IsTallySyncEnabled,
    DateTime? ExpiryDate,
    string? LicenseTier,
    string Message
);
