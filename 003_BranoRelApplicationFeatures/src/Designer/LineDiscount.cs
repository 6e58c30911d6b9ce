namespace BranoRel.Application.Features.Designer;

/// <summary>
/// Back-calculates a line's discount from its quantity, rate and keyed amount. The gross is
/// quantity * rate rounded to 2 decimals. A gap between gross and amount within a rounding
/// tolerance (half a paise plus a small per-unit residue) is rounding, not a discount; the
/// gross is then taken as the amount. The per-cent is rounded to 2 decimals and the net rate
/// (amount per unit) to 4.
/// </summary>
public static class LineDiscount
{
    public readonly record struct Result(decimal Gross, decimal Discount, decimal Percent, decimal NetRate);

    public static Result Of(decimal quantity, decimal rate, decimal amount)
    {
        var gross = decimal.Round(quantity * rate, 2, MidpointRounding.AwayFromZero);
        // A per-unit sub-paise gap is the keyed Amount being the true fraction-priced value
        // rather than a qty*rate that isn't a 2-decimal figure; allow that rounding residue
        // for the quantity instead of manufacturing a fraction-of-a-paise discount.
        var tolerance = 0.005m + System.Math.Abs(quantity) * 0.00005m;
        // Only a shortfall counts; an amount above gross yields zero discount, never a negative
        // one.
        var discount = gross - amount > tolerance ? decimal.Round(gross - amount, 2, MidpointRounding.AwayFromZero) : 0m;
        // With no discount, the gross is taken as the keyed amount.
        if (discount == 0m) gross = amount;
        // Example: gross 200.00, discount 15.00 gives 7.50 per cent; a zero or negative gross
        // gives 0.
        var percent = gross > 0 && discount > 0
            ? decimal.Round(discount * 100 / gross, 2, MidpointRounding.AwayFromZero)
            : 0m;
        // Zero quantity gives a net rate of 0 instead of dividing by zero.
        var netRate = quantity != 0 ? decimal.Round(amount / quantity, 4, MidpointRounding.AwayFromZero) : 0m;
        return new Result(gross, discount, percent, netRate);
    }
}
