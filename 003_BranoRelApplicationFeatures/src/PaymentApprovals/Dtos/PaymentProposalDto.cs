using BranoRel.Domain.Entities.Payments;

namespace BranoRel.Application.Features.PaymentApprovals.Dtos;

/// <summary>
/// Read model for a payment proposal. Includes the ledger and user names
/// alongside their ids.
/// </summary>
public record PaymentProposalDto(
    Guid Id,
    Guid PartyLedgerId,
    string PartyLedgerName,
    Guid PayFromLedgerId,
    string PayFromLedgerName,
    decimal Amount,
    DateOnly ProposedPaymentDate,
    string Narration,
    PaymentProposalStatus Status,
    Guid ProposedByUserId,
    string ProposedByUserName,
    DateTimeOffset ProposedAtUtc,
    Guid? ActionedByUserId,
    string? ActionedByUserName,
    DateTimeOffset? ActionedAtUtc,
    string DecisionRemarks,
    Guid? PostedVoucherId,
    string? PostedVoucherNumber);
