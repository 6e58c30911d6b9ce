using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Services;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Branches.Commands;

/// <summary>
/// The branch-login failure vocabulary the desktop helper branches on.
/// Each maps to a fixed user line with no file/row/SQL detail; a removed
/// branch gets its own code so it is not reported as a rejected credential.
/// </summary>
public static class BranchAuthCodes
{
    /// <summary>
    /// The desktop helper branches on these exact codes, so each value must stay stable. A missing
    /// or inactive branch gets its own code rather than a credential error.
    /// </summary>
    public const string CredentialUnknown = "BRANCH_CREDENTIAL_UNKNOWN";
    public const string DeviceRevoked = "BRANCH_DEVICE_REVOKED";
    public const string BranchMissing = "BRANCH_MISSING";
    public const string BranchInactive = "BRANCH_INACTIVE";
}
