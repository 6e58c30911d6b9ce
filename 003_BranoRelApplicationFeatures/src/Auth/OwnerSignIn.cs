using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Identity;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Auth;

/// <summary>
/// The owner signs in to this computer with the same user name, e-mail or mobile and the same
/// password as a normal employee - but the account must hold the Owner role.
/// There is no separate master password.
/// </summary>
public static class OwnerSignIn
{
    private const string Invalid = "Wrong user name or password. Use the owner's ElraTro sign-in (user name, e-mail or mobile, and password).";

    public static async Task<OwnerSignInResult> VerifyAsync(
        IApplicationDbContext db, IPasswordHasher hasher, string identifier, string password,
        string source, CancellationToken ct)
    {
        // A null identifier becomes empty so the check below rejects it; a password is not
        // trimmed, so spaces in it count.
        identifier = identifier?.Trim() ?? string.Empty;
        if (identifier.Length == 0 || string.IsNullOrEmpty(password))
            return new OwnerSignInResult(false, "Enter the owner's user name and password.");

        var key = IdentifierKey.From(identifier);

        // Roles are loaded with the users because the owner test further down reads UserRoles from
        // this same instance.
        var candidates = UserIdentifierLookup.Narrow(await UserIdentifierLookup.Candidates(db.Users.Include(u => u.UserRoles), key).ToListAsync(ct), key);
        ApplicationUser? user;
        if (candidates.Count == 1)
        {
            user = candidates[0];
        }
        else if (candidates.Count > 1)
        {
            // Several accounts match: the password decides among those not locked out, and only if
            // it fits exactly one.
            var byPassword = candidates.Where(u => !u.IsLockedOut && hasher.Verify(password, u.PasswordHash)).ToList();
            // When no candidate or more than one candidate takes the password, there is no single
            // account to sign in, and the attempt fails.
            user = byPassword.Count == 1 ? byPassword[0] : null;
            if (user is null)
            {
                // Every candidate not locked out gets a failed attempt, because the one that was
                // meant cannot be told apart from the rest.
                foreach (var tried in candidates.Where(u => !u.IsLockedOut))
                    tried.RegisterFailedLoginAttempt(await LastFailureAsync(db, tried.Id, ct));
                // With no single account there is no user id to record, so the log row holds only
                // what was typed.
                Log(db, null, identifier, false, $"{source}: wrong password (several accounts match)");
                await db.SaveChangesAsync(ct);
                return new OwnerSignInResult(false, Invalid);
            }
        }
        else
        {
            user = null;
        }

        if (user is null)
        {
            Log(db, null, identifier, false, $"{source}: user not found");
            await db.SaveChangesAsync(ct);
            return new OwnerSignInResult(false, Invalid);
        }

        // Lockout is checked before the password, so a locked account never has its password
        // tested and its count is not raised by further tries.
        if (user.IsLockedOut)
        {
            Log(db, user.Id, identifier, false, $"{source}: account locked");
            await db.SaveChangesAsync(ct);
            return new OwnerSignInResult(false, LockedMessage(user));
        }

        if (!user.IsActive)
        {
            Log(db, user.Id, identifier, false, $"{source}: account inactive");
            await db.SaveChangesAsync(ct);
            return new OwnerSignInResult(false, "This sign-in is switched off. Use the active owner's sign-in.");
        }

        // An inactive account is turned away before the password is checked, so wrong passwords on
        // it are never counted.
        if (!hasher.Verify(password, user.PasswordHash))
        {
            // The time of the last failure is passed in from login history; how it is used is left
            // to RegisterFailedLoginAttempt.
            var lockedNow = user.RegisterFailedLoginAttempt(await LastFailureAsync(db, user.Id, ct));
            Log(db, user.Id, identifier, false, $"{source}: wrong password");
            await db.SaveChangesAsync(ct);

            if (lockedNow) return new OwnerSignInResult(false, LockedMessage(user));

            // The 5 is taken as the lockout threshold. For example, with 3 failures so far, left
            // is 2 and the hint is shown; with 1 failure, no hint appears.
            var left = 5 - user.AccessFailedCount;
            var hint = left <= 2 ? $" {left} more wrong {(left == 1 ? "try" : "tries")} will lock the sign-in for {(int)ApplicationUser.LockoutDuration.TotalMinutes} minutes." : string.Empty;
            return new OwnerSignInResult(false, Invalid + hint);
        }

        // Owner-ness is established here, from the password, and nothing else: no caller may pass
        // an 'already checked' flag in. The role test and the first-time checks below run against
        // the same loaded identity in the same flow.
        var ownerRoleIds = await db.Roles.AsNoTracking().Where(r => r.Name == "Owner").Select(r => r.Id).ToListAsync(ct);
        // If no role is named "Owner", ownerRoleIds is empty and every account fails here.
        if (!user.UserRoles.Any(r => ownerRoleIds.Contains(r.RoleId)))
        {
            Log(db, user.Id, identifier, false, $"{source}: not an owner");
            await db.SaveChangesAsync(ct);
            return new OwnerSignInResult(false, $"{user.FullName} is not an owner. Only the owner of ElraTro can open this - it holds the HQ connection and server settings.");
        }

        // A brand-new owner must first sign in normally and set a real password; the first
        // password must never be the well-known seed one.
        if (user.MustResetPassword || Shared.Constants.DefaultCredentials.IsKnownDefault(password))
        {
            Log(db, user.Id, identifier, false, $"{source}: first-time password not changed");
            await db.SaveChangesAsync(ct);
            return new OwnerSignInResult(false, "The owner still has the first-time password. Sign in to ElraTro once and set your own password, then use that password here.");
        }

        // Failures before this point leave the failed count as it is, so a non-owner or a
        // first-time password that is right is not counted as wrong.
        user.RecordSuccessfulLogin(null);
        Log(db, user.Id, identifier, true, source);
        await db.SaveChangesAsync(ct);
        return new OwnerSignInResult(true, "Signed in as " + user.FullName + ".", user.Id, user.FullName);
    }

    /// <summary>
    /// The typed identifier is cut to 200 characters for the history row; the machine name shows
    /// where the attempt came from.
    /// </summary>
    private static void Log(IApplicationDbContext db, Guid? userId, string identifier, bool ok, string reason) =>
        db.LoginHistories.Add(new LoginHistory(userId, identifier.Length > 200 ? identifier[..200] : identifier, ok, reason, null, Environment.MachineName));

    /// <summary>
    /// When this account last got one wrong: the time of its latest login attempt, if that
    /// attempt failed; otherwise none.
    /// </summary>
    private static async Task<DateTimeOffset?> LastFailureAsync(IApplicationDbContext db, Guid userId, CancellationToken ct)
    {
        var last = await db.LoginHistories.AsNoTracking()
            .Where(h => h.UserId == userId)
            .OrderByDescending(h => h.AttemptedAtUtc)
            .Select(h => new { h.WasSuccessful, h.AttemptedAtUtc })
            .FirstOrDefaultAsync(ct);

        // If the newest attempt succeeded, the result is null even when older failures exist.
        return last is not null && !last.WasSuccessful ? last.AttemptedAtUtc : null;
    }

    private static string LockedMessage(ApplicationUser user)
    {
        // At least 1 is shown and the time is rounded up: for example, 30 seconds left reads as "1
        // minute", and 4.2 minutes reads as "5 minutes".
        var minutes = Math.Max(1, (int)Math.Ceiling(user.LockoutRemaining.TotalMinutes));
        return $"Too many wrong passwords - this sign-in is locked for {minutes} minute{(minutes == 1 ? "" : "s")}. It opens by itself; then type the password carefully (Caps Lock off).";
    }
}
