using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Identity;
using BranoRel.Domain.ValueObjects;
using BranoRel.Shared.Constants;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Auth.Commands;

/// <summary>
/// Support walk-in recovery (Instructions §1.9, 10.216E): between machines, the emergency contact
/// is the only bridge. We verify a support-signed grant — the shop proves the registered mobile
/// had an OTP that support just confirmed with ElraTro — and then perform a narrow action. The
/// grant carries an id that we mark in the login history, so the same grant cannot be used twice.
/// </summary>
internal static class AccessRecovery
{
    /// <summary>Login-history marker prefix: one used grant can never be replayed.</summary>
    private const string ReasonPrefix = "Access recovery ";

    /// <summary>
    /// Check the support grant for one action. The grant also decrypts the activation — only this
    /// exact installation holds the key.
    /// </summary>
    public static async Task<AccessRecoveryCheck> RequireAsync(
        IAccessRecoveryVerifier? verifier, IApplicationDbContext db, string grant, string purpose,
        CancellationToken ct)
    {
        // No verifier registered means recovery is switched off entirely; every grant-gated
        // handler fails here before touching data.
        if (verifier == null)
            throw new ForbiddenException(
                "Access recovery is not available on this installation. Contact ElraTro support.");
        // Blank or oversized grants are rejected before the verifier sees them; 20000 characters
        // is the upper bound on what gets checked.
        if (string.IsNullOrWhiteSpace(grant) || grant.Length > 20000)
            throw new ForbiddenException("The recovery answer is missing. Start again.");

        var check = verifier.Check(grant, purpose);
        // A grant that passes without an id cannot be marked as used, so it is refused as if
        // invalid.
        if (!check.Ok || string.IsNullOrEmpty(check.GrantId))
            throw new ForbiddenException(check.Problem ?? "The recovery answer is not valid. Start again.");

        // Replay check: the marker is matched by prefix against reasons written by Reason, so both
        // must keep the same "Access recovery {id}" start.
        var marker = ReasonPrefix + check.GrantId;
        // This only finds grants whose history row was saved; two requests with the same grant
        // running at once can both pass before either saves.
        var used = await db.LoginHistories.AnyAsync(h => h.FailureReason != null && h.FailureReason.StartsWith(marker), ct);
        if (used)
            throw new ForbiddenException(
                "This recovery answer was already used. Start again for a new OTP or PIN.");

        return check;
    }

    /// <summary>Login-history reason text for an accepted grant.</summary>
    public static string Reason(AccessRecoveryCheck check, string what)
    {
        // Any method other than "pin" is described as the mobile OTP.
        var method = check.Method == "pin" ? "PIN from ElraTro support" : "OTP to the registered mobile";
        return $"{ReasonPrefix}{check.GrantId} ({method}): {what}";
    }

    /// <summary>
    /// The owners of this one installation: tenants only, active and syncable. All per tenant by
    /// construction — there is no cross-tenant query.
    /// </summary>
    public static async Task<List<ApplicationUser>> OwnersAsync(IApplicationDbContext db, CancellationToken ct)
    {
        // Role names are matched exactly; a renamed Owner role would make the owner list empty and
        // block every owner reset.
        var ownerRoleIds = await db.Roles.Where(r => r.Name == "Owner")
            .Select(r => r.Id).ToListAsync(ct);
        // Portal accounts (with a party ledger) and the connect support login are excluded, so
        // recovery can reset only real owners.
        return await db.Users
            .Include(u => u.UserRoles)
            .Where(u => u.PartyLedgerId == null
                        && u.NormalizedEmail != "CONNECT@BRANOREL.LOCAL"
                        && u.UserRoles.Any(r => ownerRoleIds.Contains(r.RoleId)))
            .OrderByDescending(u => u.IsActive)
            .ThenBy(u => u.FullName)
            .ToListAsync(ct);
    }

    /// <summary>Reject an unusable new password before anything changes.</summary>
    public static void ValidatePassword(string password)
    {
        string? error = null;
        // Null and empty both fail the length rule; the length checks run before the letter and
        // digit check.
        if (string.IsNullOrEmpty(password) || password.Length < 8)
            error = "The new password must be at least 8 characters.";
        else if (password.Length > 128)
            error = "The new password is too long.";
        else if (!password.Any(char.IsLetter) || !password.Any(char.IsDigit))
            error = "The new password must contain at least one letter and one number.";
        else if (DefaultCredentials.IsKnownDefault(password))
            error = "That is a default password that others know. Choose your own.";
        // Errors are keyed to NewPassword so the client can attach the message to that field.
        if (error != null)
            throw new ValidationAppException(new Dictionary<string, string[]> { ["NewPassword"] = new[] { error } });
    }
}

/// <summary>Return this installation's owners for access recovery. Grant-gated; no password involved.</summary>
public sealed class GetRecoveryOwnersQueryHandler : IRequestHandler<GetRecoveryOwnersQuery, IReadOnlyList<RecoveryOwnerDto>>
{
    private readonly IApplicationDbContext _db;
    private readonly IAccessRecoveryVerifier? _verifier;

    public GetRecoveryOwnersQueryHandler(IApplicationDbContext db, IAccessRecoveryVerifier? verifier = null)
    {
        _db = db;
        _verifier = verifier;
    }

    public async Task<IReadOnlyList<RecoveryOwnerDto>> Handle(GetRecoveryOwnersQuery request, CancellationToken ct)
    {
        // The grant is checked but not marked as used here, so the same grant can list owners and
        // then still reset one.
        await AccessRecovery.RequireAsync(_verifier, _db, request.Grant, "ResetOwnerPassword", ct);
        var owners = await AccessRecovery.OwnersAsync(_db, ct);
        return owners.Select(u => new RecoveryOwnerDto(u.Id, u.FullName, u.Email, u.IsActive)).ToList();
    }
}

/// <summary>
/// Give one existing owner a new password, the same way a worker's won't-authenticate count is
/// cleared: strip the lock columns, reactivate, revoke every session, record it. Nothing else about
/// the account changes — it already syncs, and its grants and data travel with the login.
/// </summary>
public sealed class RecoverOwnerPasswordCommandHandler : IRequestHandler<RecoverOwnerPasswordCommand, RecoveryOwnerDto>
{
    private readonly IApplicationDbContext _db;
    private readonly IPasswordHasher _hasher;
    private readonly ICurrentUserService _current;
    private readonly IAccessRecoveryVerifier? _verifier;

    public RecoverOwnerPasswordCommandHandler(
        IApplicationDbContext db, IPasswordHasher hasher, ICurrentUserService current,
        IAccessRecoveryVerifier? verifier = null)
    {
        _db = db;
        _hasher = hasher;
        _current = current;
        _verifier = verifier;
    }

    public async Task<RecoveryOwnerDto> Handle(RecoverOwnerPasswordCommand request, CancellationToken ct)
    {
        // The password is validated first, so a bad password does not use up the grant.
        AccessRecovery.ValidatePassword(request.NewPassword);
        var check = await AccessRecovery.RequireAsync(_verifier, _db, request.Grant, "ResetOwnerPassword", ct);
        var owners = await AccessRecovery.OwnersAsync(_db, ct);
        // The target must be in the owner list, so a grant cannot reset a worker, portal or
        // support account.
        var owner = owners.FirstOrDefault(u => u.Id == request.UserId)
                    ?? throw new ForbiddenException(
                        "Access recovery can only give a new password to an owner of this installation.");

        // Reactivating and unlocking let the owner sign in straight away, even if the account was
        // disabled or locked out.
        owner.SetPasswordHash(_hasher.Hash(request.NewPassword));
        owner.SetMustResetPassword(false);
        owner.Activate();
        owner.Unlock();

        // Every live session of the owner is revoked; anyone holding an old token is signed out.
        var tokens = await _db.RefreshTokens
            .Where(t => t.UserId == owner.Id && t.RevokedAtUtc == null).ToListAsync(ct);
        foreach (var token in tokens)
            token.Revoke(_current.IpAddress);

        // This history row is what marks the grant as used, and it is saved in the same
        // SaveChanges as the password change.
        _db.LoginHistories.Add(new LoginHistory(
            owner.Id, owner.Email, wasSuccessful: true,
            failureReason: AccessRecovery.Reason(check, "owner password reset"),
            ipAddress: _current.IpAddress, userAgent: null));
        await _db.SaveChangesAsync(ct);

        return new RecoveryOwnerDto(owner.Id, owner.FullName, owner.Email, owner.IsActive);
    }
}

/// <summary>
/// Open 'connect' on this laptop with one OTP the shop reads out to the registered mobile and
/// support confirms against this installation (Instructions §1.12 step 3). Owner-confirmed sync
/// windows stay owner-only; this is the no-internet path.
/// </summary>
public sealed class RecoverSupportAccessCommandHandler : IRequestHandler<RecoverSupportAccessCommand, Features.SupportAccess.SupportAccessGrantDto>
{
    private readonly IApplicationDbContext _db;
    private readonly IPasswordHasher _hasher;
    private readonly ICurrentUserService _current;
    private readonly IAccessRecoveryVerifier? _verifier;

    public RecoverSupportAccessCommandHandler(
        IApplicationDbContext db, IPasswordHasher hasher, ICurrentUserService current,
        IAccessRecoveryVerifier? verifier = null)
    {
        _db = db;
        _hasher = hasher;
        _current = current;
        _verifier = verifier;
    }

    public async Task<Features.SupportAccess.SupportAccessGrantDto> Handle(RecoverSupportAccessCommand request, CancellationToken ct)
    {
        // Hours outside 1..24 are refused before the grant is checked, so a bad value does not use
        // up the grant.
        if (request.Hours is < 1 or > 24)
            throw new ValidationAppException(new Dictionary<string, string[]>
            {
                ["Hours"] = new[] { "Open support access for 1 to 24 hours." }
            });
        var check = await AccessRecovery.RequireAsync(_verifier, _db, request.Grant, "OpenSupportAccess", ct);

        var support = await _db.Users.FirstOrDefaultAsync(u => u.NormalizedEmail == "CONNECT@BRANOREL.LOCAL", ct)
                      ?? throw new NotFoundException("Support login", "connect");

        // The plain one-time password exists only in this response; just its hash is stored.
        var oneTimePassword = Features.SupportAccess.SupportAccessCore.NewOneTimePassword();
        var until = DateTimeOffset.UtcNow.AddHours(request.Hours);
        support.OpenSupportAccess(_hasher.Hash(oneTimePassword), until);
        // Existing connect sessions are revoked so only the newly issued password works.
        await Features.SupportAccess.SupportAccessCore.RevokeSessionsAsync(_db, support.Id, _current.IpAddress, ct);

        _db.LoginHistories.Add(new LoginHistory(
            support.Id, support.Email, wasSuccessful: true,
            failureReason: AccessRecovery.Reason(check, $"support access opened for {request.Hours} hour(s)"),
            ipAddress: _current.IpAddress, userAgent: null));
        await _db.SaveChangesAsync(ct);

        return new Features.SupportAccess.SupportAccessGrantDto("connect", oneTimePassword, until);
    }
}
