using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Reports.Dtos;

// ── Movement by Voucher Type ──────────────────────────────────────────────────

public record MovementByVoucherTypeDto(
    string          VoucherTypeName,
    VoucherCategory Category,
    bool            IsInward,
    int             VoucherCount,
    decimal         Quantity,
    decimal         Value,
    decimal         EffectiveRate);

// ── Movement by Month ─────────────────────────────────────────────────────────

public record MovementByMonthDto(
    int     Year,
    int     Month,
    string  Label,
    DateOnly FromDate,
    DateOnly ToDate,
    decimal InwardQty,
    decimal InwardValue,
    decimal OutwardQty,
    decimal OutwardValue,
    decimal ClosingQty,
    decimal ClosingValue,
    decimal GrossProfit);

// ── Stock Group Movement ──────────────────────────────────────────────────────

public record StockGroupMovementItemLineDto(
    Guid    StockItemId,
    string  ItemName,
    string? UnitSymbol,
    decimal InwardQty,
    decimal InwardEffRate,
    decimal InwardValue,
    decimal OutwardQty,
    decimal OutwardEffRate,
    decimal OutwardValue);
