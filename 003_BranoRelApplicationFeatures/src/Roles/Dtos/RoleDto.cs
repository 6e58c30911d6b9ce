/*
 * Positional record carrying a role's data: its own permission keys alongside a separate effective
 * key list, an optional base role, backdated voucher limits and feature switches.
 */
using System;
using System.Collections.Generic;

namespace BranoRel.Application.Features.Roles.Dtos;

/// <summary>
/// Trailing parameters have defaults, so callers may omit them; SecurityRules and AllowedReportKeys
/// stay null, not empty, when left out.
/// </summary>
public record RoleDto(
    Guid Id,
    string Name,
    string Description,
    bool IsSystemDefined,
    IReadOnlyList<string> PermissionKeys,
    Guid? BaseRoleId,
    string? BaseRoleName,
    int? MaxBackdatedVoucherDays,
    DateOnly? BackdatedVoucherCutoffDate,
    IReadOnlyList<string> EffectivePermissionKeys,
    bool AllowSaveReportViews = true,
    bool AllowDeleteReportViews = true,
    bool AllowManageWhatsAppNumbers = false,
    bool SetPrintVoucherBeforeSaving = false,
    bool AllowOverrideTaxDetails = false,
    bool ExcludeOnAccountBillAllocations = false,
    bool AllowCompanyConnect = false,
    bool UseRemoteAuth = false,
    IReadOnlyList<RoleSecurityRuleDto>? SecurityRules = null,
    IReadOnlyList<string>? AllowedReportKeys = null);
