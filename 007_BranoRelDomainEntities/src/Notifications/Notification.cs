/*
 * Records a message sent or queued to a party ledger, optionally tied to a voucher or an offer.
 * The company and party ids, the title and the message go through guards at construction. After
 * that, the only change is marking the record read.
 */
using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Notifications;

/// <summary>A record of a notification sent (or queued) to a party - by email, SMS, or both.</summary>
public class Notification : BaseAuditableEntity, ICompanyScoped
{
  public Guid CompanyId { get; private set; }

  public Guid PartyLedgerId { get; private set; }

  public Guid? VoucherId { get; private set; }

  public Guid? OfferId { get; private set; }

  public string Title { get; private set; } = null!;

  public string Message { get; private set; } = null!;

  public NotificationChannel Channel { get; private set; }

  public NotificationStatus Status { get; private set; }

  public DateTimeOffset? ReadAtUtc { get; private set; }

  private Notification()
  {
  }

  /// <summary>
  /// The voucher and offer ids are optional and stored as given. The status and channel are taken
  /// from the caller without any checks.
  /// </summary>
  public Notification(Guid companyId, Guid partyLedgerId, Guid? voucherId, string title, string message,
                      NotificationChannel channel, NotificationStatus status, Guid? offerId = null)
  {
    CompanyId = Guard.AgainstEmpty(companyId);
    PartyLedgerId = Guard.AgainstEmpty(partyLedgerId);
    VoucherId = voucherId;
    OfferId = offerId;
    Title = Guard.AgainstNullOrWhiteSpace(title);
    Message = Guard.AgainstNullOrWhiteSpace(message);
    Channel = channel;
    Status = status;
  }

  public void MarkRead()
  {
    // The read time is set only on the first call; later calls keep the original timestamp.
    ReadAtUtc ??= DateTimeOffset.UtcNow;
  }
}
