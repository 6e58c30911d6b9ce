/*
 * Immutable domain event built once with the posted voucher's id, company, voucher type and date;
 * every property is get-only, so handlers receive exactly the values passed to the constructor.
 */
using BranoRel.Domain.Common;

namespace BranoRel.Domain.Events;

/// <summary>
/// Raised after a voucher transitions to the Posted state.
/// </summary>
public sealed class VoucherPostedEvent : BaseDomainEvent
{
    public Guid VoucherId { get; }
    public Guid CompanyId { get; }
    public Guid VoucherTypeId { get; }
    public DateOnly VoucherDate { get; }

    public VoucherPostedEvent(Guid voucherId, Guid companyId, Guid voucherTypeId, DateOnly voucherDate)
    {
        VoucherId = voucherId;
        CompanyId = companyId;
        VoucherTypeId = voucherTypeId;
        VoucherDate = voucherDate;
    }
}
