using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Loyalty;

/// <summary>
/// One row in a customer account's points statement — points earned on a sale, points
/// redeemed against a bill, or a manual adjustment. Points are whole integers.
/// </summary>
public class RewardPointTransaction : BaseAuditableEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }

    /// <summary>The account holder — points are a customer balance.</summary>
    public Guid LedgerId { get; private set; }

    /// <summary>
    /// Positive for earned / adjustment-up, negative for redeemed / adjustment-down.
    /// </summary>
    public int Points { get; private set; }

    public RewardPointTransactionType TransactionType { get; private set; }

    /// <summary>The bill these points came from or were redeemed against; null for a manual adjustment.</summary>
    public Guid? SourceVoucherId { get; private set; }

    public string? Narration { get; private set; }

    private RewardPointTransaction() { }

    /// <summary>
    /// Points, type, voucher and narration are stored unchecked. Only the company and ledger ids
    /// are guarded against being empty.
    /// </summary>
    public RewardPointTransaction(
        Guid companyId,
        Guid ledgerId,
        int points,
        RewardPointTransactionType transactionType,
        Guid? sourceVoucherId,
        string? narration)
    {
        CompanyId = Guard.AgainstEmpty(companyId, nameof(companyId));
        LedgerId = Guard.AgainstEmpty(ledgerId, nameof(ledgerId));
        Points = points;
        TransactionType = transactionType;
        SourceVoucherId = sourceVoucherId;
        Narration = narration;
    }
}
