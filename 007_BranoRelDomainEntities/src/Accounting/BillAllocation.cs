/*
 * Records one portion of a voucher line assigned to a bill reference. The shown code creates these
 * only through VoucherLine.AllocateToBill, which passes the line's own Id. Once settled, a record
 * stays settled.
 */
using BranoRel.Domain.Common;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Accounting;

public class BillAllocation : BaseEntity
{
    public Guid VoucherLineId { get; private set; }
    public BillRefType RefType { get; private set; }
    public string BillReference { get; private set; } = default!; // e.g., SI026/2025-26
    public decimal Amount { get; private set; }
    public DateOnly? DueDate { get; private set; }
    public bool IsSettled { get; private set; }

    private BillAllocation() { } // EF Core

    /// <summary>
    /// Only the bill reference is guarded against blank text; amount and due date are stored
    /// exactly as given.
    /// </summary>
    internal BillAllocation(Guid voucherLineId, BillRefType refType, string billReference, decimal amount, DateOnly? dueDate)
    {
        VoucherLineId = voucherLineId;
        RefType = refType;
        BillReference = Guard.AgainstNullOrWhiteSpace(billReference, nameof(billReference));
        Amount = amount;
        DueDate = dueDate;
    }

    /// <summary>
    /// No method clears the flag, so settling is one-way.
    /// </summary>
    public void MarkSettled() => IsSettled = true;
}
