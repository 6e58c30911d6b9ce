namespace BranoRel.Application.Features.Notifications;

/// <summary>
/// Per-company ledger of WhatsApp provider-accepted messages and their
/// delivery states.
/// </summary>
public interface IWhatsAppDeliveryTracker
{
    /// <summary>
    /// Records an accepted send. <paramref name="recipientPhone"/> is kept so
    /// a status report can be bounded to the intended recipient.
    /// </summary>
    void Accepted(Guid companyId, string messageId, string recipientPhone);

    /// <summary>
    /// Folds one status report into the per-company ledger; returns whether
    /// the report was taken.
    /// </summary>
    bool Report(Guid companyId, WhatsAppStatusReport report);

    /// <summary>
    /// Reads the ledger entry for a message id within a company.
    /// </summary>
    WhatsAppMessageStatusDto Get(Guid companyId, string messageId, bool deliveryReportsOn);
}
