/*
 * Holds one stock line of a voucher: a stock item, quantity, rate, amount, narration and an inward
 * flag. Voucher.AddItemLine builds these with the voucher's current Id.
 */
using BranoRel.Domain.Common;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Accounting;

public class VoucherItemLine : BaseEntity
{
    public Guid VoucherId { get; private set; }
    public Guid StockItemId { get; private set; }
    public StockItem StockItem { get; private set; } = default!;
    
    public decimal Quantity { get; private set; }
    public decimal Rate { get; private set; }
    public decimal Amount { get; private set; }
    public string? Narration { get; private set; }

    /// <summary>
    /// Defaults to true, matching the default of the constructor parameter and of
    /// Voucher.AddItemLine.
    /// </summary>
    public bool IsInward { get; private set; } = true;

    private VoucherItemLine() { } // EF Core

    internal VoucherItemLine(Guid voucherId, Guid stockItemId, decimal quantity, decimal rate, decimal amount, string? narration, bool isInward = true)
    {
        VoucherId = Guard.AgainstEmpty(voucherId, nameof(voucherId));
        StockItemId = Guard.AgainstEmpty(stockItemId, nameof(stockItemId));
        // Quantity must be strictly positive, while rate and amount may be zero. Amount is kept as
        // supplied, so quantity 3, rate 10 and amount 25 are accepted together.
        Quantity = quantity > 0 ? quantity : throw new ArgumentOutOfRangeException(nameof(quantity), "Item quantity must be greater than zero.");
        Rate = Guard.AgainstNegative(rate, nameof(rate));
        Amount = Guard.AgainstNegative(amount, nameof(amount));
        Narration = narration;
        IsInward = isInward;
    }
}
