/*
 * Domain event that carries only the cancelled voucher's identifier and its company's identifier,
 * both fixed at construction.
 */
using BranoRel.Domain.Common;

namespace BranoRel.Domain.Events;

public sealed class VoucherCancelledEvent : BaseDomainEvent
{
    public Guid VoucherId { get; }
    public Guid CompanyId { get; }

    public VoucherCancelledEvent(Guid voucherId, Guid companyId)
    {
        VoucherId = voucherId;
        CompanyId = companyId;
    }
}
