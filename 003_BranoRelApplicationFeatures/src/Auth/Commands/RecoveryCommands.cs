using BranoRel.Application.Features.SupportAccess;
using BranoRel.Shared.Constants;
using MediatR;

namespace BranoRel.Application.Features.Auth.Commands;

/// <summary>An OWNER account as listed by the recovery tool.</summary>
public sealed record RecoveryOwnerDto(Guid UserId, string FullName, string Email, bool IsActive)
{
    /// <summary>
    /// The sign-in name is worked out from the email each time it is read, so it always follows the
    /// current Email value.
    /// </summary>
    public string SignIn => DefaultCredentials.SignInName(Email);
}

/// <summary>
/// Every recovery request carries its own Grant string rather than relying on the caller's session.
/// </summary>
public sealed record GetRecoveryOwnersQuery(string Grant)
    : IRequest<IReadOnlyList<RecoveryOwnerDto>>;

/// <summary>
/// Resets an OWNER's password without knowing the old one.
/// </summary>
public sealed record RecoverOwnerPasswordCommand(string Grant, Guid UserId, string NewPassword)
    : IRequest<RecoveryOwnerDto>;

/// <summary>
/// Opens a support-session grant for the given number of hours.
/// </summary>
public sealed record RecoverSupportAccessCommand(string Grant, int Hours)
    : IRequest<SupportAccessGrantDto>;
