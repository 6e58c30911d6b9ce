namespace BranoRel.Application.Common.Interfaces;

/// <summary>
/// Outcome of sending a one-time code. A successful delivery carries the
/// channel that delivered it; a failed delivery carries the reason.
/// </summary>
public sealed record OtpSendResult(bool Success, string? Channel, string? Error)
{
    /// <summary>
    /// The OTP was delivered through <paramref name="channel"/>.
    /// </summary>
    public static OtpSendResult Sent(string channel) => new(true, channel, null);

    /// <summary>
    /// Delivery failed with <paramref name="error"/>.
    /// </summary>
    public static OtpSendResult Failed(string error) => new(false, null, error);
}
