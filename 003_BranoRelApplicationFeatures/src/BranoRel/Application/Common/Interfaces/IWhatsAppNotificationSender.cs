namespace BranoRel.Application.Common.Interfaces;

/// <summary>
/// Sends a WhatsApp message to an E.164 mobile number from the shop's
/// account. Called from background cadence jobs, so it takes no current-company context.
/// </summary>
public interface IWhatsAppNotificationSender
{
    /// <summary>
    /// Takes the Company explicitly because background cadence jobs call this with no
    /// current-company context. A failed send comes back as a result with Success false and an
    /// ErrorMessage.
    /// </summary>
    Task<WhatsAppSendResult> SendAsync(
        Domain.Entities.Accounting.Company company,
        string toPhoneE164,
        string message,
        CancellationToken ct);

    /// <summary>
    /// Sends a stored PDF to a WhatsApp number as a Document message, with the bill's plain
    /// text in the caption (so there is no separate text to redact). Inside the 24-hour
    /// window it has no template route, so on a Meta connection it returns unsuccessful with
    /// a clear reason; fallback-only Gupshup and BSPs can still send the document. Non-PDF
    /// files are a caller error (the route rejects them before reaching here).
    /// </summary>
    Task<WhatsAppSendResult> SendDocumentAsync(
        Domain.Entities.Accounting.Company company,
        string toPhoneE164,
        byte[] content,
        string fileName,
        string mimeType,
        string caption,
        CancellationToken ct) => Task.FromResult(new WhatsAppSendResult(
            false,
            "Sending documents is not available with this WhatsApp connection."));
}

/// <summary>
/// Success false always carries an ErrorMessage. The default SendDocumentAsync returns exactly this
/// shape, with MessageId null and ViaTemplate false, so callers can branch on Success alone.
/// </summary>
public record WhatsAppSendResult(
    bool Success,
    string? ErrorMessage,
    string? MessageId = null,
    // True when the send went out over the approved Utility template rather than as session
    // text (over-24-hour window reach). Lets callers label "template instead" / count
    // reminders that actually reached an offline contact, in send summaries and the log.
    bool ViaTemplate = false);
