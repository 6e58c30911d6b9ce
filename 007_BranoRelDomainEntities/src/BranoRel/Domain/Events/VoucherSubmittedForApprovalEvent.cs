/*
 * Immutable domain event holding the voucher and company identifiers given at construction;
 * neither can change afterwards.
 */
using BranoRel.Domain.Common;

namespace BranoRel.Domain.Events;

public sealed class VoucherSubmittedForApprovalEvent : BaseDomainEvent
{
    public Guid VoucherId { get; }
    public Guid CompanyId { get; }

    public VoucherSubmittedForApprovalEvent(Guid voucherId, Guid companyId)
    {
        VoucherId = voucherId;
        CompanyId = companyId;
    }
}
