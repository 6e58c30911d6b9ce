/*
 * Holds an in-app notice for one staff user within one company, with an optional voucher link and
 * a kind. The constructor runs the ids, title and message through guards. MarkRead is then the
 * only mutation.
 */
using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Notifications;

/// <summary>
/// An in-app notification delivered to a specific staff user (not a mailer/SMS - those go out
/// through the existing Notification entity).
/// </summary>
public class StaffNotification : BaseAuditableEntity, ICompanyScoped
{
  public Guid CompanyId { get; private set; }
  public Guid RecipientUserId { get; private set; }

  public Guid? VoucherId { get; private set; }
  public StaffNotificationKind Kind { get; private set; }

  public string Title { get; private set; } = null!;
  public string Message { get; private set; } = null!;

  public DateTimeOffset? ReadAtUtc { get; private set; }

  private StaffNotification()
  {
  }

  /// <summary>
  /// The voucher id may be null for notices that are not about a voucher, and the kind is stored
  /// unchecked.
  /// </summary>
  public StaffNotification(Guid companyId, Guid recipientUserId, Guid? voucherId, StaffNotificationKind kind, string title, string message)
  {
    CompanyId = Guard.AgainstEmpty(companyId);
    RecipientUserId = Guard.AgainstEmpty(recipientUserId);
    VoucherId = voucherId;
    Kind = kind;
    Title = Guard.AgainstNullOrWhiteSpace(title);
    Message = Guard.AgainstNullOrWhiteSpace(message);
  }

  /// <summary>
  /// The read time is set once, on the first call; repeated calls leave the first read timestamp
  /// unchanged.
  /// </summary>
  public void MarkRead() => ReadAtUtc ??= DateTimeOffset.UtcNow;
}
