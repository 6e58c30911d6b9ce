/*
 * Immutable records carrying ledger data: pending bill rows with amounts, dates and balance side,
 * and dated stock value entries.
 */
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Ledgers.Dtos;

/// <summary>
/// OverdueDays defaults to null, so callers may leave it out.
/// </summary>
public record LedgerPendingBillDto(
    string BillReference,
    BillRefType RefType,
    DateOnly? BillDate,
    DateOnly? DueDate,
    decimal OriginalAmount,
    decimal PendingAmount,
    BalanceType PendingBalanceType,
    string VoucherNumber,
    string? Narration,
    int? OverdueDays = null);

public record LedgerStockValueEntryDto(
    Guid Id,
    Guid CompanyId,
    Guid LedgerId,
    DateOnly AsOfDate,
    decimal Value,
    string? Narration);
