using System;
using System.Collections.Generic;
using System.Linq;
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Auth.Common;

/// <summary>
/// Per-request security snapshot resolved from the authenticated user's roles +
/// permissions.
/// </summary>
/// <param name="Permissions">String permission codes the caller holds.</param>
/// <param name="AllowedReportKeys">Report keys the caller can view.</param>
/// <param name="IsSuperUser">True when the caller is a super user.</param>
/// <param name="Policies">Role policies that apply to the caller.</param>
/// <param name="RoleNames">Role names of the caller.</param>
/// <param name="AllowedVoucherCategories">Optional per-voucher-category allowlist; null by default.
/// Compare against <see cref="VoucherCategory"/> string names.</param>
public sealed record UserAccess(
    List<string> Permissions,
    IReadOnlySet<string> AllowedReportKeys,
    bool IsSuperUser,
    RolePolicies Policies,
    List<string> RoleNames,
    IReadOnlyList<string>? AllowedVoucherCategories = null);
