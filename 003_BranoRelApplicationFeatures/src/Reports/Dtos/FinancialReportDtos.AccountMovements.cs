namespace BranoRel.Application.Features.Reports.Dtos;

using BranoRel.Domain.Enums;

// Read-only return types for the movement analysis reports. Purely
// in-memory projections: no entity mapping, no EF config, no migration.

/// <summary>
/// Per-ledger account-movement row for the Account Movement Analysis report.
/// Carries the opening balance, the debit and credit movement in the range
/// and the closing balance, so a single row describes the ledger's effect
/// for the period. <see cref="VoucherCount"/> is the number of vouchers
/// that posted to the ledger inside the range.
/// </summary>
public record AccountMovementLedgerDto(
    Guid LedgerId,
    string LedgerName,
    string? GroupName,
    decimal OpeningBalance,
    BalanceType OpeningBalanceType,
    decimal Debit,
    decimal Credit,
    decimal ClosingBalance,
    BalanceType ClosingBalanceType,
    int VoucherCount);

/// <summary>
/// Per-counter-ledger row for the Ledger Movement Analysis report. Totals
/// the debit and credit posted against the selected ledger, grouped by the
/// counter ledger, with the number of vouchers involved in
/// <see cref="VoucherCount"/>.
/// </summary>
public record AccountCounterLedgerDto(
    Guid LedgerId,
    string LedgerName,
    string? GroupName,
    int VoucherCount,
    decimal Debit,
    decimal Credit);

/// <summary>
/// Per-stock-item inward / outward valuation row for the Item Movement
/// Analysis report. <see cref="InwardEffRate"/> and
/// <see cref="OutwardEffRate"/> carry the effective rates so the UI can
/// render them without re-deriving them client-side.
/// </summary>
public record AccountItemMovementDto(
    Guid StockItemId,
    string ItemName,
    string? UnitSymbol,
    decimal InwardQty,
    decimal InwardEffRate,
    decimal InwardValue,
    decimal OutwardQty,
    decimal OutwardEffRate,
    decimal OutwardValue);
