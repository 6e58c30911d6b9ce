/*
 * Carries the result of a successful sign-in: the user's identity, the issued access and refresh
 * tokens with the access-token expiry, and the roles, permissions and optional party, company and
 * policy details.
 */
using BranoRel.Application.Features.Auth.Common;

namespace BranoRel.Application.Features.Auth.Dtos;

public record AuthResultDto(
    Guid UserId,
    string FullName,
    string Email,
    string AccessToken,
    string RefreshToken,
    DateTimeOffset AccessTokenExpiresAtUtc,
    IReadOnlyCollection<string> Roles,
    IReadOnlyCollection<string> Permissions,
    Guid? PartyLedgerId = null,
    string? PartyType = null,
    bool MustResetPassword = false,
    Guid? DefaultCompanyId = null,
    IReadOnlyCollection<string>? AllowedReportKeys = null,
    RolePolicies? Policies = null,
    IReadOnlyCollection<string>? AllowedVoucherCategories = null);
