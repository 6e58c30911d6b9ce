namespace BranoRel.Application.Features.Reports.Dtos;

using BranoRel.Domain.Enums;

/// <summary>
/// A single open bill, with its original, paid and pending amounts.
/// <see cref="PendingBalanceType"/> says whether the party owes us (debit) or we owe the party
/// (credit); the <see cref="OutstandingBillsDto"/> wrapper splits receivables from payables using it.
/// <see cref="DueDate"/> and <see cref="OverdueDays"/> may be null when no due date is known.
/// <para>
/// <see cref="AccountGroupName"/> carries the ledger's account group, so the UI can show the
/// group breakdown — <see cref="PendingBalanceType"/> only ever says debit-vs-credit.
/// </para>
/// </summary>
public record OutstandingBillDto(
    Guid LedgerId,
    string LedgerName,
    string BillReference,
    BillRefType RefType,
    DateOnly? DueDate,
    int? OverdueDays,
    decimal OriginalAmount,
    decimal PaidAmount,
    decimal PendingAmount,
    BalanceType PendingBalanceType,
    string? AccountGroupName = null,
    DateOnly? BillDate = null,
    decimal ClosingBalance = 0m,
    BalanceType ClosingBalanceType = default,
    string? InvoiceNumber = null,
    string? PartyPhone = null);

/// <param name="AsOfDate">The "as of" date the balances were computed against</param>
/// <param name="Receivables">Bills where the party owes us</param>
/// <param name="TotalReceivable">Sum of <c>PendingAmount</c> over Receivables</param>
/// <param name="Payables">Bills where we owe them</param>
/// <param name="TotalPayable">Sum of <c>PendingAmount</c> over Payables</param>
/// <summary>
/// Open bills as of a date, split into receivables and payables with their totals.
/// </summary>
public record OutstandingBillsDto(
    DateOnly AsOfDate,
    IReadOnlyList<OutstandingBillDto> Receivables,
    decimal TotalReceivable,
    IReadOnlyList<OutstandingBillDto> Payables,
    decimal TotalPayable);

/// <param name="Label">Bucket band label, e.g. <c>0-30</c>, <c>31-60</c> ... <c>&gt;90</c></param>
/// <param name="Amount">Total pending amount across bills/ledgers in the band</param>
/// <param name="BalanceType">Debit (debtors) or Credit (creditors)</param>
/// <summary>One ageing band.</summary>
public record AccountGroupAgeingBucketDto(
    string Label,
    decimal Amount,
    BalanceType BalanceType);
