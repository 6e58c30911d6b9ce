using BranoRel.Domain.Entities.Accounting;

namespace BranoRel.Application.Common.Interfaces;

/// <summary>
/// Plain business-SMS transport — same shared provider config as IOtpSender,
/// but a distinct interface so a non-OTP message doesn't have to masquerade
/// as an OTP just to reuse the transport.
/// </summary>
public interface ISmsTextSender
{
    /// <summary>
    /// Returns the same OtpSendResult type as IOtpSender, so callers handle both sends the same
    /// way.
    /// </summary>
    Task<OtpSendResult> SendTextAsync(Company company, string mobile10, string message, CancellationToken ct);
    (bool IsConfigured, string Message) DescribeTextSms(Company company);
}
