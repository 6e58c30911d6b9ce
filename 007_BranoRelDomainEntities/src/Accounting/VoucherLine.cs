/*
 * Holds one ledger posting of a voucher: a ledger, a side, a positive amount, an optional cost
 * centre, and the bill allocations that split it. Voucher.AddLine creates instances, and
 * Voucher.GetTotals sums them by side.
 */
using BranoRel.Domain.Common;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Accounting;

public class VoucherLine : BaseEntity
{
    public Guid VoucherId { get; private set; }
    public Guid LedgerId { get; private set; }
    public Ledger Ledger { get; private set; } = default!;
    public BalanceType Side { get; private set; }
    public decimal Amount { get; private set; }
    public string? Narration { get; private set; }
    public Guid? CostCentreId { get; private set; }

    /// <summary>
    /// Filled only through AllocateToBill, which stamps each allocation with this line's Id.
    /// </summary>
    private readonly List<BillAllocation> _billAllocations = [];
    public IReadOnlyCollection<BillAllocation> BillAllocations => _billAllocations.AsReadOnly();

    private VoucherLine() { } // EF Core

    internal VoucherLine(Guid voucherId, Guid ledgerId, BalanceType side, decimal amount, string? narration, Guid? costCentreId)
    {
        VoucherId = Guard.AgainstEmpty(voucherId, nameof(voucherId));
        LedgerId = Guard.AgainstEmpty(ledgerId, nameof(ledgerId));
        Side = side;
        // The amount must be strictly positive because the side carries the direction, so a zero
        // or negative amount throws.
        Amount = amount > 0 ? amount : throw new ArgumentOutOfRangeException(nameof(amount), "Voucher line amount must be greater than zero.");
        Narration = narration;
        CostCentreId = costCentreId;
    }

    /// <summary>
    /// Each call appends a new record, so repeating a bill reference produces two separate
    /// allocations.
    /// </summary>
    public void AllocateToBill(BillRefType refType, string billReference, decimal amount, DateOnly? dueDate)
    {
        _billAllocations.Add(new BillAllocation(Id, refType, billReference, amount, dueDate));
    }
}
