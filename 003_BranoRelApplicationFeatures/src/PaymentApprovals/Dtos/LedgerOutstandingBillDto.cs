using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.PaymentApprovals.Dtos;

/// <summary>Uma factura/movimento em aberto de um credor.</summary>
public record LedgerOutstandingBillDto(
    string                BillReference,
    BillRefType           RefType,
    DateOnly?             BillDate,
    int?                  DaysOld,
    DateOnly?             DueDate,
    int?                  OverdueDays,
    decimal               OriginalAmount,
    decimal               PendingAmount);

/// <summary>
/// Conta corrente do credor expandida.
/// </summary>
public record LedgerOutstandingBillsDto(
    Guid                                       LedgerId,
    string                                     LedgerName,
    DateOnly                                   AsOfDate,
    IReadOnlyList<LedgerOutstandingBillDto>    Bills,
    decimal                                    TotalPending);
