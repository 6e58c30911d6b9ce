using MediatR;

namespace BranoRel.Application.Features.BankReconciliation;

// inputs to the pure matcher
public sealed record MatchPayment(Guid Id, decimal Amount, string Reference, DateOnly ReceivedDate);
/// <summary>
/// Credit is compared against the payment amount; Description is searched for the reference as well
/// as Reference.
/// </summary>
public sealed record MatchLine(Guid Id, decimal Credit, string Reference, string Description, DateOnly Date);
/// <summary>
/// Score ordering is defined by the matcher, with LineId breaking ties so the order is repeatable.
/// </summary>
public sealed record MatchCandidate(Guid LineId, int Score, bool ReferenceMatch);
public sealed record AutoMatchPair(Guid PaymentId, Guid LineId);

public record StatementLineDto(
    Guid Id, DateOnly Date, string Description, string Reference, decimal Credit,
    string Status, Guid? MatchedPaymentId);

/// <summary>
/// MatchedLine and Suggestions carry statement lines for the reconciliation screen alongside the
/// payment.
/// </summary>
public record ReconPaymentDto(
    Guid Id, Guid OrderVoucherId, string? OrderNumber, string? PartyName,
    string? Method, decimal Amount, string? Reference, DateTimeOffset? ReceivedAtUtc,
    string ReconStatus, Guid? ReceiptVoucherId, string? ReceiptVoucherNumber,
    string? ReconNote, DateTimeOffset? ReconciledAtUtc,
    StatementLineDto? MatchedLine, IReadOnlyList<StatementLineDto> Suggestions);
