using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Identity;

/// <summary>Account owner with per-company access grants and a shared role list.</summary>
public class ApplicationUser : BaseAuditableEntity
{
    public string FullName { get; private set; } = null!;
    public string Email { get; private set; } = null!;
    public string NormalizedEmail { get; private set; } = null!;
    public string PasswordHash { get; private set; } = null!;
    public bool IsEmailVerified { get; private set; }
    public bool IsTwoFactorEnabled { get; private set; }
    public string? TwoFactorSecret { get; private set; }
    public bool IsActive { get; private set; } = true;
    public int AccessFailedCount { get; private set; }
    public DateTimeOffset? LockoutEndUtc { get; private set; }

    public DateTimeOffset? LastLoginAtUtc { get; private set; }
    public string? LastLoginIp { get; private set; }

    public Guid? PartyLedgerId { get; private set; }

    /// <summary>Mobile/phone number (optional) — usable for OTP login.</summary>
    public string? PhoneNumber { get; private set; }
    /// <summary>True when the user must set a new password.</summary>
    public bool MustResetPassword { get; private set; }
    /// <summary>
    /// Time until which the support access opened by <see cref="OpenSupportAccess"/> stays valid.
    /// </summary>
    public DateTimeOffset? SupportAccessUntilUtc { get; private set; }

    /// <summary>Optional security question.</summary>
    public string? SecurityQuestion { get; private set; }
    /// <summary>Optional answer to <see cref="SecurityQuestion"/>.</summary>
    public string? SecurityAnswer { get; private set; }

    /// <summary>The company auto-selected after login. Null until the user picks one.</summary>
    public Guid? DefaultCompanyId { get; private set; }

    private readonly List<UserRole> _userRoles = [];
    public IReadOnlyCollection<UserRole> UserRoles => _userRoles.AsReadOnly();

    private readonly List<UserCompanyAccess> _companyAccess = [];
    public IReadOnlyCollection<UserCompanyAccess> CompanyAccess => _companyAccess.AsReadOnly();

    private ApplicationUser() { }

    /// <summary>
    /// Five failures inside the window lock the account for five minutes; the fifth failure is the
    /// one that sets the lockout.
    /// </summary>
    public const int MaxFailedLoginAttempts = 5;
    public static readonly TimeSpan LockoutDuration = TimeSpan.FromMinutes(5);

    public ApplicationUser(
        string fullName,
        string email,
        string passwordHash,
        Guid? partyLedgerId = null,
        string? phoneNumber = null,
        bool mustResetPassword = false,
        string? securityQuestion = null,
        string? securityAnswer = null)
    {
        FullName = Guard.AgainstNullOrWhiteSpace(fullName, nameof(fullName));
        Email = Guard.AgainstNullOrWhiteSpace(email, nameof(email));
        NormalizedEmail = email.Trim().ToUpperInvariant();
        PasswordHash = Guard.AgainstNullOrWhiteSpace(passwordHash, nameof(passwordHash));
        PartyLedgerId = partyLedgerId;
        PhoneNumber = phoneNumber?.Trim();
        MustResetPassword = mustResetPassword;
        SecurityQuestion = securityQuestion?.Trim();
        SecurityAnswer = securityAnswer?.Trim();
    }

    public void SetPasswordHash(string passwordHash)
    {
        PasswordHash = Guard.AgainstNullOrWhiteSpace(passwordHash, nameof(passwordHash));
    }

    public void SetPartyLedger(Guid? ledgerId)
    {
        PartyLedgerId = ledgerId;
    }

    /// <summary>Set or clear the user's mobile/phone number (used for OTP login).</summary>
    public void SetPhoneNumber(string? phone)
    {
        PhoneNumber = phone?.Trim();
    }

    /// <summary>Store the user's last-picked company so login can auto-enter it. No auth check here.</summary>
    public void SetDefaultCompany(Guid? companyId)
    {
        DefaultCompanyId = companyId;
    }

    /// <summary>Flag this account as "must reset password".</summary>
    public void SetMustResetPassword(bool required)
    {
        MustResetPassword = required;
    }

    /// <summary>Set or clear the user's security question + answer.</summary>
    public void SetSecurityQuestion(string? question, string? answer)
    {
        SecurityQuestion = question?.Trim();
        SecurityAnswer = answer?.Trim();
    }

    public void Rename(string fullName)
    {
        FullName = Guard.AgainstNullOrWhiteSpace(fullName, nameof(fullName));
    }

    /// <summary>Record a successful login — IP, time, clears failed count.</summary>
    public void RecordSuccessfulLogin(string ip)
    {
        LastLoginAtUtc = DateTimeOffset.UtcNow;
        LastLoginIp = ip;
        AccessFailedCount = 0;
        LockoutEndUtc = null;
    }

    /// <summary>
    /// Record a failed login. Auto-locks after <see cref="MaxFailedLoginAttempts"/>.
    /// A failure after the lockout has expired resets the counter first (fresh window).
    /// <paramref name="previousFailureUtc"/> is the timestamp of the previous failure so an old
    /// count followed by more than <see cref="LockoutDuration"/> of inactivity also starts fresh.
    /// </summary>
    public bool RegisterFailedLoginAttempt(DateTimeOffset? previousFailureUtc = null)
    {
        var now = DateTimeOffset.UtcNow;

        // If the prior lockout has ended, zero the counter so the next failure is attempt #1 again.
        if (LockoutEndUtc is { } lockEnd && lockEnd <= now)
        {
            AccessFailedCount = 0;
            LockoutEndUtc = null;
        }

        // If the last failure was long ago (beyond the window), also reset — user wasn't really
        // "in the middle" of anything.
        if (previousFailureUtc is { } prev && now - prev > LockoutDuration)
        {
            AccessFailedCount = 0;
        }

        // Runs after both resets, so a failure that starts a fresh window counts as 1, not 0.
        // Example: a lockout that ended a minute ago gives count 0 then 1, and the result is
        // false.
        AccessFailedCount++;
        if (AccessFailedCount >= MaxFailedLoginAttempts)
        {
            LockoutEndUtc = now.Add(LockoutDuration);
            return true; // now locked
        }
        return false;
    }

    /// <summary>True if the account is currently locked.</summary>
    public bool IsLockedOut => LockoutRemaining > TimeSpan.Zero;

    /// <summary>Time remaining on the active lockout, capped at <see cref="LockoutDuration"/>. Zero if not locked.</summary>
    public TimeSpan LockoutRemaining
    {
        get
        {
            if (LockoutEndUtc is not { } end) return TimeSpan.Zero;
            var remaining = end - DateTimeOffset.UtcNow;
            if (remaining <= TimeSpan.Zero) return TimeSpan.Zero;
            // Caps the remaining time so a lockout end set far ahead, such as by a clock change,
            // never reports more than five minutes.
            return remaining > LockoutDuration ? LockoutDuration : remaining;
        }
    }

    public void VerifyEmail() => IsEmailVerified = true;

    public void EnableTwoFactor(string secret)
    {
        IsTwoFactorEnabled = true;
        TwoFactorSecret = secret;
    }

    public void DisableTwoFactor()
    {
        IsTwoFactorEnabled = false;
        TwoFactorSecret = null;
    }

    public void Deactivate() => IsActive = false;

    /// <summary>
    /// Replaces the password, so the user's normal password stops working until it is reset. Also
    /// clears lockout and reactivates the account so support can sign in at once.
    /// </summary>
    public void OpenSupportAccess(string oneTimePasswordHash, DateTimeOffset until)
    {
        SetPasswordHash(oneTimePasswordHash);
        SupportAccessUntilUtc = until;
        MustResetPassword = false;
        AccessFailedCount = 0;
        LockoutEndUtc = null;
        IsActive = true;
    }

    /// <summary>
    /// Sets a password hash the caller does not share, deactivates the account and forces a reset,
    /// so the account stays unusable until an admin acts.
    /// </summary>
    public void CloseSupportAccess(string unknownPasswordHash)
    {
        SetPasswordHash(unknownPasswordHash);
        SupportAccessUntilUtc = null;
        MustResetPassword = true;
        IsActive = false;
    }

    public void Activate() => IsActive = true;

    /// <summary>Administrative unlock — reset failed count and lockout without changing password.</summary>
    public void Unlock()
    {
        AccessFailedCount = 0;
        LockoutEndUtc = null;
    }

    /// <summary>Clear <see cref="PartyLedgerId"/>.</summary>
    public void ClearPartyLedger() => PartyLedgerId = null;

    public void AssignRole(Guid roleId)
    {
        // Adding the same role twice does nothing, so no duplicate rows are created.
        if (_userRoles.Any(r => r.RoleId == roleId)) return;
        // Uses this user's Id, so the entity must have its Id before roles or company access are
        // added.
        _userRoles.Add(new UserRole(Id, roleId));
    }

    public void RemoveRole(Guid roleId)
    {
        _userRoles.RemoveAll(r => r.RoleId == roleId);
    }

    public void GrantCompanyAccess(Guid companyId)
    {
        // Granting the same company twice does nothing, so each company appears at most once.
        if (_companyAccess.Any(c => c.CompanyId == companyId)) return;
        _companyAccess.Add(new UserCompanyAccess(Id, companyId));
    }

    public void RevokeCompanyAccess(Guid companyId)
    {
        _companyAccess.RemoveAll(c => c.CompanyId == companyId);
    }
}
