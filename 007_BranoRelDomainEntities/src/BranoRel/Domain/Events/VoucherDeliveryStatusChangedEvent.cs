using BranoRel.Domain.Common;
using BranoRel.Domain.Enums;

namespace BranoRel.Domain.Events;

/// <summary>
/// Raised when the delivery status of a voucher changes.
/// <see cref="OldStatus"/> is null when there was no prior tracked status.
/// </summary>
public sealed class VoucherDeliveryStatusChangedEvent : BaseDomainEvent
{
    public Guid VoucherId { get; }
    public Guid CompanyId { get; }
    public DeliveryStatus? OldStatus { get; }
    public DeliveryStatus NewStatus { get; }

    /// <summary>
    /// A null old status marks the first tracked status; nothing here checks that the new status
    /// differs from the old.
    /// </summary>
    public VoucherDeliveryStatusChangedEvent(
        Guid voucherId,
        Guid companyId,
        DeliveryStatus? oldStatus,
        DeliveryStatus newStatus)
    {
        VoucherId = voucherId;
        CompanyId = companyId;
        OldStatus = oldStatus;
        NewStatus = newStatus;
    }
}
