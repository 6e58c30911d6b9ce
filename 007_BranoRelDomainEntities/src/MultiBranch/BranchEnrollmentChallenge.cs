/*
 * Guards enrolment of a device for one branch with a single code that HQ issues. Create stores the
 * trimmed code, an attempt cap, and an expiry computed from the current UTC clock plus the
 * lifetime. VerifyAndClaim is the only way the code can change state. It rejects the code if it is
 * already claimed, then if it has expired, then if it is out of attempts. Only after those checks
 * does it spend an attempt and compare the code in constant time, and it records the claiming
 * device on a match.
 */
using System.Security.Cryptography;
using System.Text;
using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.MultiBranch;

/// <summary>
/// One-time, admin-generated code that authorises enrolling one specific branch's device:
/// expirable, attempt-limited and claimable only once.
/// </summary>
public class BranchEnrollmentChallenge : BaseAuditableEntity, ICompanyScoped
{
  public Guid CompanyId { get; private set; }
  public Guid BranchId { get; private set; }
  public Branch Branch { get; private set; } = null!;

  public string ChallengeCode { get; private set; } = null!;
  public DateTimeOffset ExpiresAtUtc { get; private set; }
  public int AttemptCount { get; private set; }
  public int MaxAttempts { get; private set; } = 3;
  public bool IsClaimed { get; private set; }
  public DateTimeOffset? ClaimedAtUtc { get; private set; }
  public string? ClaimedByDevice { get; private set; }

  private BranchEnrollmentChallenge()
  {
  }

  /// <summary>
  /// The expiry uses DateTimeOffset.UtcNow here, while VerifyAndClaim compares against the nowUtc
  /// its caller passes in.
  /// </summary>
  public static BranchEnrollmentChallenge Create(Guid companyId, Guid branchId, string challengeCode, TimeSpan lifetime, int maxAttempts = 3)
  {
    Guard.AgainstNullOrWhiteSpace(challengeCode);
    return new BranchEnrollmentChallenge
           {
             Id = Guid.NewGuid(),
             CompanyId = companyId,
             BranchId = branchId,
             ChallengeCode = challengeCode.Trim(),
             ExpiresAtUtc = DateTimeOffset.UtcNow.Add(lifetime),
             AttemptCount = 0,
             MaxAttempts = maxAttempts,
             IsClaimed = false,
           };
  }

  /// <summary>Constant-time match, guarded by once/expiry/attempt-cap. A wrong guess still counts an attempt, so the cap cannot be ducked by guessing.</summary>
  public bool VerifyAndClaim(string providedCode, string deviceIdentifier, DateTimeOffset nowUtc, out string failureReason)
  {
    // The checks run in this order, so a claimed code reports "already claimed" even if it has
    // also expired or used up its attempts.
    if (IsClaimed)
    {
      failureReason = "This enrollment code has already been claimed.";
      return false;
    }

    if (nowUtc > ExpiresAtUtc)
    {
      failureReason = "This enrollment code has expired. Please request a new code from HQ.";
      return false;
    }

    // With a maxAttempts of 0 or less, every call stops here without a comparison.
    if (AttemptCount >= MaxAttempts)
    {
      failureReason = "Maximum verification attempts exceeded. Code has been invalidated.";
      return false;
    }

    // The attempt is counted before comparing, so a correct code on the final allowed attempt
    // still succeeds.
    AttemptCount++;

    var expected = Encoding.UTF8.GetBytes(ChallengeCode);
    // A null code is treated as empty text. Input of a different length never matches, because
    // FixedTimeEquals returns false for differing lengths.
    var provided = Encoding.UTF8.GetBytes((providedCode ?? string.Empty).Trim());
    if (!CryptographicOperations.FixedTimeEquals(expected, provided))
    {
      // With MaxAttempts 3, a first wrong code leaves AttemptCount at 1 and reports "2 attempt(s)
      // remaining"; a third wrong code reports that no attempts are left.
      failureReason = AttemptCount >= MaxAttempts
        ? "Invalid verification code. No attempts left - ask HQ to generate a new code."
        : $"Invalid verification code. {MaxAttempts - AttemptCount} attempt(s) remaining.";
      return false;
    }

    IsClaimed = true;
    ClaimedAtUtc = nowUtc;
    ClaimedByDevice = deviceIdentifier.Trim();
    // On success the out reason is an empty string, not null.
    failureReason = string.Empty;
    return true;
  }
}
