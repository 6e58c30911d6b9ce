using BranoRel.Domain.Common;
using BranoRel.Shared.Exceptions;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Payments;

/// <summary>
/// A staff member's proposal that money leave a Bank/Cash account, awaiting a Payment
/// Approver's decision. Not an accounting entry yet - it's just an instruction. Only once an
/// Approver approves it does a payment voucher get recorded against it; Reject and Cancel
/// never create vouchers.
/// </summary>
public class PaymentProposal : BaseAuditableEntity, ICompanyScoped
{
  public Guid CompanyId { get; private set; }
  public Guid PartyLedgerId { get; private set; }
  public Guid PayFromLedgerId { get; private set; }
  public decimal Amount { get; private set; }
  public DateOnly ProposedPaymentDate { get; private set; }
  public string? Narration { get; private set; }

  public PaymentProposalStatus Status { get; private set; }

  public Guid ProposedByUserId { get; private set; }
  public string ProposedByUserName { get; private set; } = null!;
  public DateTimeOffset ProposedAtUtc { get; private set; }

  public Guid? ActionedByUserId { get; private set; }
  public string? ActionedByUserName { get; private set; }
  public DateTimeOffset? ActionedAtUtc { get; private set; }
  public string? DecisionRemarks { get; private set; }

  /// <summary>Set only once approved - the actual payment voucher that was created.</summary>
  public Guid? PostedVoucherId { get; private set; }
  public string? PostedVoucherNumber { get; private set; }

  private PaymentProposal()
  {
  }

  public PaymentProposal(Guid companyId,
                         Guid partyLedgerId,
                         Guid payFromLedgerId,
                         decimal amount,
                         DateOnly proposedPaymentDate,
                         string? narration,
                         Guid proposedByUserId,
                         string proposedByUserName)
  {
    CompanyId = Guard.AgainstEmpty(companyId);
    PartyLedgerId = Guard.AgainstEmpty(partyLedgerId);
    PayFromLedgerId = Guard.AgainstEmpty(payFromLedgerId);
    // Amounts of zero or below are rejected here, so every stored proposal carries a positive
    // amount.
    if (amount <= 0m) throw new ArgumentOutOfRangeException(nameof(amount), amount, "Proposed payment amount must be greater than zero.");
    Amount = amount;
    ProposedPaymentDate = proposedPaymentDate;
    Narration = narration;

    ProposedByUserId = Guard.AgainstEmpty(proposedByUserId);
    ProposedByUserName = Guard.AgainstNullOrWhiteSpace(proposedByUserName);
    // Every proposal starts pending; Approve, Reject and Cancel each require that status, so
    // whichever runs first is final and the other two then throw a conflict.
    Status = PaymentProposalStatus.PendingApproval;
    ProposedAtUtc = DateTimeOffset.UtcNow;
  }

  /// <summary>Checker says go. The caller creates the actual payment voucher and passes it in.</summary>
  public void Approve(Guid checkerUserId, string checkerUserName, Guid postedVoucherId, string postedVoucherNumber, string? remarks)
  {
    // The status check runs before any field is written, so a second decision on a settled
    // proposal changes nothing.
    if (Status != PaymentProposalStatus.PendingApproval)
      throw new ConflictException($"This payment proposal is already {Status} and cannot be approved again.");
    Status = PaymentProposalStatus.Approved;
    ActionedByUserId = Guard.AgainstEmpty(checkerUserId);
    ActionedByUserName = Guard.AgainstNullOrWhiteSpace(checkerUserName);
    ActionedAtUtc = DateTimeOffset.UtcNow;
    // The voucher id and number are stored as passed in; this method does not check them.
    PostedVoucherId = postedVoucherId;
    PostedVoucherNumber = postedVoucherNumber;
    DecisionRemarks = remarks;
  }

  public void Reject(Guid checkerUserId, string checkerUserName, string reason)
  {
    if (Status != PaymentProposalStatus.PendingApproval)
      throw new ConflictException($"This payment proposal is already {Status} and cannot be rejected again.");
    Status = PaymentProposalStatus.Rejected;
    ActionedByUserId = Guard.AgainstEmpty(checkerUserId);
    ActionedByUserName = Guard.AgainstNullOrWhiteSpace(checkerUserName);
    ActionedAtUtc = DateTimeOffset.UtcNow;
    // A reject must carry a reason, while approve remarks may be null.
    DecisionRemarks = Guard.AgainstNullOrWhiteSpace(reason);
  }

  /// <summary>Withdraw your own proposal while it is still waiting - Maker, not Checker.</summary>
  public void Cancel(Guid makerUserId)
  {
    if (Status != PaymentProposalStatus.PendingApproval)
      throw new ConflictException($"This payment proposal is already {Status} and cannot be cancelled.");
    // Only the proposer may cancel; the actor fields are then copied from the proposer, so no
    // separate user name is taken.
    if (makerUserId != ProposedByUserId) throw new ForbiddenException("Only the person who proposed this payment can cancel it.");
    Status = PaymentProposalStatus.Cancelled;
    ActionedByUserId = makerUserId;
    ActionedByUserName = ProposedByUserName;
    ActionedAtUtc = DateTimeOffset.UtcNow;
  }
}
