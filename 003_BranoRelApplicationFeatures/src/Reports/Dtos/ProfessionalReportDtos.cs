/*
 * Immutable records carry cash report data: ledger totals with their vouchers for the cash
 * daybook, and counts of notes and coins per denomination compared against closing cash.
 */
namespace BranoRel.Application.Features.Reports.Dtos;

// ==================== CASH DAYBOOK DTOs ====================

public record CashDaybookLedgerItemDto(
    Guid LedgerId,
    string LedgerName,
    decimal Amount,
    int VoucherCount,
    List<CashDaybookVoucherRefDto> Vouchers
);

// ==================== CASH DENOMINATION DTOs ====================

public record CashDenominationDto(
    int Notes2000,
    int Notes500,
    int Notes200,
    int Notes100,
    int Notes50,
    int Notes20,
    int Notes10,
    int Notes5,
    int Coins2,
    int Coins1,
    decimal TotalAmount,
    decimal ClosingCash,
    decimal Difference,
    bool IsMatched,
    string? Remarks,
    DateTimeOffset? LastUpdatedUtc
);

/// <summary>
/// Holds the date, counts and closing cash but no total, difference or match flag; Remarks defaults
/// to null, so callers may omit it.
/// </summary>
public record SaveCashDenominationDto(
    DateOnly Date,
    int Notes2000,
    int Notes500,
    int Notes200,
    int Notes100,
    int Notes50,
    int Notes20,
    int Notes10,
    int Notes5,
    int Coins2,
    int Coins1,
    decimal ClosingCash,
    string? Remarks = null
);
