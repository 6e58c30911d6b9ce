/*
 * Holds in-memory state for approving invoice edits: granted approvals and pending OTP challenges,
 * keyed by company, voucher and user, plus password failure counts per user. Each lookup checks
 * expiry against the overridable clock and evicts stale or missing entries as it goes. Granting an
 * approval drops any pending OTP for the same key, and Consume removes the approval after one
 * save. OTPs are kept only as a salted SHA-256 hash, and the salt overload of HashOtp recomputes
 * that hash for comparison.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Vouchers.EditApproval;

/// <summary>
/// The live ledger that backs the invoice-edit OTP flow. An OTP is short-lived and guarded against
/// replay / brute-force; an authorisation is bound to one operator, one invoice and one time window.
/// Both evaporate on their own.
/// </summary>
public sealed class InvoiceEditApprovalStore
{
    public static readonly TimeSpan ApprovalLife = TimeSpan.FromMinutes(15);
    public static readonly TimeSpan OtpLife = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan OtpResendGap = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan PasswordLockout = TimeSpan.FromMinutes(15);
    public const int MaxOtpAttempts = 5;
    public const int MaxPasswordFailures = 5;

    /// <summary>
    /// The composite key ties an approval to one company, voucher and user, so an approval for one
    /// invoice never matches another.
    /// </summary>
    private readonly ConcurrentDictionary<(Guid Company, Guid Voucher, Guid User), Approval> _approvals = new();
    private readonly ConcurrentDictionary<(Guid Company, Guid Voucher, Guid User), OtpChallenge> _otps = new();
    /// <summary>
    /// Keyed by user alone, so password failures count across all companies and vouchers.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, (int Failures, DateTimeOffset FirstAt)> _passwordFailures = new();

    /// <summary>Clock, overridable for tests.</summary>
    public Func<DateTimeOffset> Now { get; set; } = () => DateTimeOffset.UtcNow;

    // ---------------------------------------------------------------- approval

    public Approval? FindApproval(Guid company, Guid voucher, Guid user)
    {
        // Strict comparison means an approval whose UntilUtc equals Now counts as expired; any
        // failing lookup falls through to the removal below.
        if (_approvals.TryGetValue((company, voucher, user), out var approval) && approval.UntilUtc > Now())
            return approval;
        _approvals.TryRemove((company, voucher, user), out _);
        return null;
    }

    public Approval Grant(Guid company, Guid voucher, Guid user, Guid approverId, string approverName, string method)
    {
        // Example: granted at 10:00, the approval holds until 10:15.
        var approval = new Approval(approverId, approverName, method, Now().Add(ApprovalLife));
        _approvals[(company, voucher, user)] = approval;
        // Removing the challenge here means an OTP that already produced an approval cannot be
        // found and verified again.
        _otps.TryRemove((company, voucher, user), out _);
        return approval;
    }

    /// <summary>Consumed at save, so one authorisation buys one edit, not a window of them.</summary>
    public void Consume(Guid company, Guid voucher, Guid user) => _approvals.TryRemove((company, voucher, user), out _);

    // ------------------------------------------------------------------- otp

    public OtpChallenge? FindOtp(Guid company, Guid voucher, Guid user)
    {
        // Same expiry-and-evict pattern as FindApproval.
        if (_otps.TryGetValue((company, voucher, user), out var challenge) && challenge.ExpiresAtUtc > Now())
            return challenge;
        _otps.TryRemove((company, voucher, user), out _);
        return null;
    }

    /// <summary>
    /// Overwrites any existing challenge for the key, including its Attempts count.
    /// </summary>
    public void SaveOtp(Guid company, Guid voucher, Guid user, OtpChallenge challenge)
        => _otps[(company, voucher, user)] = challenge;

    public void DropOtp(Guid company, Guid voucher, Guid user) => _otps.TryRemove((company, voucher, user), out _);

    // -------------------------------------------------------- password attempts

    public bool PasswordLocked(Guid user, out TimeSpan wait)
    {
        wait = TimeSpan.Zero;
        if (!_passwordFailures.TryGetValue(user, out var f)) return false;

        // The window runs from the first failure, not the latest: first failure at 10:00 and fifth
        // at 10:05 gives a lock until 10:15, so wait is 10 minutes at 10:05.
        var unlocksAt = f.FirstAt + PasswordLockout;
        if (Now() >= unlocksAt)
        {
            // Once the window has passed, the record is cleared even if it never reached the
            // limit.
            _passwordFailures.TryRemove(user, out _);
            return false;
        }

        // Fewer than five failures inside the window means the user is not yet locked.
        if (f.Failures < MaxPasswordFailures) return false;
        wait = unlocksAt - Now();
        return true;
    }

    /// <summary>
    /// The first failure starts a record at (1, now); later failures add one while within 15
    /// minutes of the first, otherwise the count restarts at 1.
    /// </summary>
    public void PasswordFailed(Guid user) => _passwordFailures.AddOrUpdate(
        user,
        _ => (1, Now()),
        (_, f) => Now() - f.FirstAt > PasswordLockout ? (1, Now()) : (f.Failures + 1, f.FirstAt));

    public void PasswordSucceeded(Guid user) => _passwordFailures.TryRemove(user, out _);

    // ------------------------------------------------------------------ hash

    public static (byte[] Salt, byte[] Hash) HashOtp(string otp)
    {
        // A fresh 16-byte random salt per OTP makes equal codes hash differently.
        var salt = RandomNumberGenerator.GetBytes(16);
        return (salt, HashOtp(otp, salt));
    }

    /// <summary>
    /// The salt bytes come first, then the UTF-8 of the trimmed code, so surrounding whitespace in
    /// the entered code does not change the hash.
    /// </summary>
    public static byte[] HashOtp(string otp, byte[] salt) => SHA256.HashData(salt.Concat(Encoding.UTF8.GetBytes(otp.Trim())).ToArray());

    // ----------------------------------------------------------------- types

    public sealed record Approval(Guid ApproverId, string ApproverName, string Method, DateTimeOffset UntilUtc);

    public sealed class OtpChallenge
    {
        public required Guid ApproverId { get; init; }
        public required string ApproverName { get; init; }
        public required string MaskedMobile { get; init; }
        public required byte[] Salt { get; init; }
        public required byte[] Hash { get; init; }
        public required DateTimeOffset SentAtUtc { get; init; }
        public required DateTimeOffset ExpiresAtUtc { get; init; }
        /// <summary>
        /// Only Attempts is settable, so it can change on a saved challenge without replacing the
        /// challenge.
        /// </summary>
        public int Attempts { get; set; }
    }
}
