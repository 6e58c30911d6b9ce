using BranoRel.Domain.Entities.Accounting;

namespace BranoRel.Application.Common.Interfaces;

/// <summary>
/// Transport abstraction for the mobile app's OTP step, using the owning
/// company's SMS configuration.
///
/// Abstracted so tests/debug builds can swap in a no-op implementation that
/// skips sending entirely.
/// </summary>
public interface IOtpSender
{
    /// <summary>
    /// mobile10 is a bare mobile number; the name implies ten digits with no country prefix. The
    /// otp is passed separately from the message text.
    /// </summary>
    Task<OtpSendResult> SendAsync(Company company, string mobile10, string message, string otp, CancellationToken ct);
    (bool IsConfigured, string Message) Describe(Company company);
}
