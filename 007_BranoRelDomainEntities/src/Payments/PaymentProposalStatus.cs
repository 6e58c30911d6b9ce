/*
 * Approval states for payment proposals, starting at PendingApproval = 1.
 */
namespace BranoRel.Domain.Entities.Payments;

public enum PaymentProposalStatus { PendingApproval = 1, Approved = 2, Rejected = 3, Cancelled = 4 }
