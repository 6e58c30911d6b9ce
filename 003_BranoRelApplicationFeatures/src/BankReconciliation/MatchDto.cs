/*
 * Record shapes for bank reconciliation, pairing statement lines (with status and optional matched
 * payment) against payments carrying reconciliation state.
 */
using MediatR;

namespace BranoRel.Application.Features.BankReconciliation;

public record StatementLineDto(
    Guid Id, DateOnly Date, string Description, string Reference, decimal Credit,
    string Status, Guid? MatchedPaymentId);

/// <summary>
/// MatchedLine holds the linked statement line, if any; Suggestions lists other candidate lines.
/// </summary>
public record ReconPaymentDto(
    Guid Id, Guid OrderVoucherId, string? OrderNumber, string? PartyName,
    string? Method, decimal Amount, string? Reference, DateTimeOffset? ReceivedAtUtc,
    string ReconStatus, Guid? ReceiptVoucherId, string? ReceiptVoucherNumber,
    string? ReconNote, DateTimeOffset? ReconciledAtUtc,
    StatementLineDto? MatchedLine, IReadOnlyList<StatementLineDto> Suggestions);
