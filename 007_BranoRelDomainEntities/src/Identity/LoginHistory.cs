using BranoRel.Domain.Common;

namespace BranoRel.Domain.Entities.Identity;

/// <summary>
/// One row per login attempt (success or failure). <see cref="UserId"/> is nullable so failed
/// attempts against unknown emails can still be recorded.
/// </summary>
public class LoginHistory : BaseEntity
{
    public Guid? UserId { get; private set; }
    public string EmailAttempted { get; private set; } = null!;
    public bool WasSuccessful { get; private set; }
    public string? FailureReason { get; private set; }
    public string? IpAddress { get; private set; }
    public string? UserAgent { get; private set; }
    /// <summary>
    /// Defaults to the creation time. Every field is stored exactly as given, so an empty or
    /// unknown email is still recorded.
    /// </summary>
    public DateTimeOffset AttemptedAtUtc { get; private set; } = DateTimeOffset.UtcNow;

    private LoginHistory() { }

    public LoginHistory(
        Guid? userId,
        string emailAttempted,
        bool wasSuccessful,
        string? failureReason,
        string? ipAddress,
        string? userAgent)
    {
        UserId = userId;
        EmailAttempted = emailAttempted;
        WasSuccessful = wasSuccessful;
        FailureReason = failureReason;
        IpAddress = ipAddress;
        UserAgent = userAgent;
    }
}
