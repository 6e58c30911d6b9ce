using BranoRel.Domain.Entities.Loyalty;
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Sorts reward-point transactions into the report's buckets, the same way for the report's KPI
/// strip and the customer-vouchers drill-down. A recalculation belongs to its source voucher's
/// side (a credit note's is a reversal, any other voucher's an earning); one with no known source
/// voucher is an adjustment.
/// </summary>
public static class RewardPointsBucketing
{
    public enum Bucket { Earned, Reversed, Redeemed, Adjusted }

    /// <summary>Signed point totals per bucket; Net is their sum.</summary>
    public sealed record Totals(int Earned, int Reversed, int Redeemed, int Adjusted)
    {
        public int Net => Earned + Reversed + Redeemed + Adjusted;
    }

    public static Bucket Classify(RewardPointTransactionType type, bool hasSourceVoucher, VoucherCategory? sourceCategory)
        => type switch
        {
            RewardPointTransactionType.Accrual => Bucket.Earned,
            RewardPointTransactionType.CreditNoteReversal => Bucket.Reversed,
            RewardPointTransactionType.Redemption => Bucket.Redeemed,
            RewardPointTransactionType.Recalculation when hasSourceVoucher && sourceCategory == VoucherCategory.CreditNote => Bucket.Reversed,
            RewardPointTransactionType.Recalculation when hasSourceVoucher && sourceCategory is not null => Bucket.Earned,
            _ => Bucket.Adjusted,
        };

    public static Totals Sum(IEnumerable<(Bucket Bucket, int Points)> items)
    {
        int earned = 0, reversed = 0, redeemed = 0, adjusted = 0;
        foreach (var (bucket, points) in items)
        {
            switch (bucket)
            {
                case Bucket.Earned: earned += points; break;
                case Bucket.Reversed: reversed += points; break;
                case Bucket.Redeemed: redeemed += points; break;
                default: adjusted += points; break;
            }
        }
        return new Totals(earned, reversed, redeemed, adjusted);
    }
}
