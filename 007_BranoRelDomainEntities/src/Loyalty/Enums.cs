/*
 * Offer discount kinds and reward-point transaction types, numbered from 1, so 0 matches no
 * member.
 */
namespace BranoRel.Domain.Entities.Loyalty;

public enum OfferDiscountType { Percentage = 1, FlatAmount = 2 }

public enum RewardPointTransactionType
{
    Accrual           = 1,
    Redemption        = 2,
    ManualAdjustment  = 3,
    CreditNoteReversal = 4,
    Recalculation     = 5,
}
