using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Features.Vouchers.Common;

/// <summary>
/// Cross-field integrity rule for vouchers that carry item lines: no item's value may exceed
/// quantity × rate.
/// </summary>
/// <remarks>
/// <para>
/// Two checks, both required:
/// <list type="bullet">
///   <item><description>Per line — the amount is at most <c>quantity × rate + 0.01</c>, plus a
///   small headroom per unit of quantity.</description></item>
///   <item><description>Aggregate — the debit ledger lines must cover the item total, within a
///   slack of 1.00.</description></item>
/// </list>
/// Applies only to the sales, retail, purchase, debit note and credit note categories.
/// </para>
/// </remarks>
public static class VoucherIntegrityValidator
{
    private static readonly HashSet<VoucherCategory> Covered =
    [
        VoucherCategory.Sales,
        VoucherCategory.PosInvoice,
        VoucherCategory.Purchase,
        VoucherCategory.DebitNote,
        VoucherCategory.CreditNote,
    ];

    /// <summary>Absorbs rounding of the aggregate lines against their own 2-decimal amounts.</summary>
    private static readonly decimal RoundingSlack = 1.00m;

    /// <summary>Absorbs the per-line taxable value being rounded.</summary>
    private static readonly decimal LineSlack = 0.01m;

    /// <summary>
    /// Headroom, per unit of quantity, for rate precision.
    /// </summary>
    private static readonly decimal RatePrecisionPerUnit = 0.00005m;

    /// <summary>
    /// Fails a voucher whose item lines are internally impossible.
    /// </summary>
    public static void Ensure(
        VoucherCategory category,
        IReadOnlyCollection<VoucherLineInput> lines,
        IReadOnlyList<VoucherItemLineInput> itemLines)
    {
        // Categories outside the covered set, and vouchers with a null or empty item list, pass
        // without any check.
        if (!Covered.Contains(category) || itemLines is null || itemLines.Count == 0)
            return;

        var problems = new List<string>();

        for (var i = 0; i < itemLines.Count; i++)
        {
            var line = itemLines[i];
            // Worked example: quantity 3 at rate 10.3333 gives 30.9999 + 0.01 + 0.00015, so an
            // amount of 31.01 passes and 31.02 fails.
            var expected = line.Quantity * line.Rate + LineSlack + line.Quantity * RatePrecisionPerUnit;

            if (line.Amount > expected)
            {
                problems.Add(
                    $"Item line {i + 1}: the amount {line.Amount:N2} is more than quantity " +
                    $"x rate ({Math.Round(line.Quantity * line.Rate, 2, MidpointRounding.AwayFromZero):N2}). " +
                    $"Correct the rate or the amount.");
            }
        }

        // The aggregate check is skipped when the voucher has no ledger lines, so item lines alone
        // are judged only per line.
        if (lines.Count > 0)
        {
            // Each amount is rounded to two decimals, midpoint away from zero, before summing so
            // both totals compare on the same scale.
            var itemTotal = itemLines.Sum(l => Math.Round(l.Amount, 2, MidpointRounding.AwayFromZero));
            var ledgerTotal = lines
                .Where(l => l.Side == BranoRel.Domain.Enums.BalanceType.Debit)
                .Sum(l => Math.Round(l.Amount, 2, MidpointRounding.AwayFromZero));

            // Rounded debit lines may fall up to 1.00 short of the item total before the voucher
            // is rejected; credit lines never count toward the cover.
            if (ledgerTotal + RoundingSlack < itemTotal)
            {
                problems.Add(
                    $"The voucher total {ledgerTotal:N2} is less than the value of its items " +
                    $"{itemTotal:N2}. The ledger amounts must at least cover the goods.");
            }
        }

        // All failures are collected first so one exception lists every bad line under the
        // ItemLines key.
        if (problems.Count > 0)
        {
            throw new ValidationAppException(
                new Dictionary<string, string[]> { ["ItemLines"] = problems.ToArray() });
        }
    }
}
