using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Reports.Common;

/// <summary>
/// Single non-aggregated Bill-wise outstanding row.
/// </summary>
/// <param name="LedgerId">Master ledger id (denormalised back-link).</param>
/// <param name="LedgerName">Master ledger display name.</param>
/// <param name="AccountGroupId">Master ledger's account-group (PARTY).</param>
/// <param name="GroupName">Master group name snapshot.</param>
/// <param name="BillReference">The LedgerBill's BillReference.</param>
/// <param name="RefType">NewRef / Advance / OnAccount / AgainstRef.</param>
/// <param name="BillDate">Bill's BillDate.</param>
/// <param name="DueDate">Bill's DueDate (null for OnAccount/Advance).</param>
/// <param name="OriginalAmount">LedgerBill.OriginalAmount.</param>
/// <param name="PaidAmount">LedgerBillAllocation.Amount of the allocation row, 0 when none.</param>
/// <param name="PendingAmount">LedgerBill.PendingAmount.</param>
/// <param name="PendingBalanceType">LedgerBill.BillBalanceType — the side this Bill contributes.</param>
/// <param name="IsFallbackBalance">True when the outstanding BillBalanceType was unspecified and a fallback balance type was used.</param>
/// <param name="InvoiceNumber">Voucher number for traceability.</param>
public record BillOutstandingLine(
    Guid LedgerId,
    string LedgerName,
    Guid? AccountGroupId,
    string? GroupName,
    string BillReference,
    BillRefType RefType,
    DateOnly? BillDate,
    DateOnly? DueDate,
    decimal OriginalAmount,
    decimal PaidAmount,
    decimal PendingAmount,
    BalanceType PendingBalanceType,
    bool IsFallbackBalance,
    string? InvoiceNumber = null
);
