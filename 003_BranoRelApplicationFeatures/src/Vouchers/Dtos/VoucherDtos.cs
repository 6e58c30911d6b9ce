using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Vouchers.Dtos;

/// <summary>
/// Lightweight voucher row for list/pagination and dashboard widgets.
/// No inventory rows, no ledger rows.
/// </summary>
public record VoucherListItemDto(
    Guid Id,
    string VoucherNumber,
    DateOnly VoucherDate,
    string VoucherTypeName,
    VoucherCategory VoucherCategory,
    string Narration,
    decimal Amount,             // Grand Total
    VoucherStatus Status,
    string? PartyName = null);

// ── Sales Orders ──────────────────────────────────────────────────────────────

/// <summary>
/// A single Sales Order (isOrderVoucher = true) that has not yet been fully processed.
/// Used to populate the "Pending Sales Orders" dropdown in the Sales Invoice screen.
/// </summary>
public record PendingSalesOrderDto(
    Guid VoucherId,
    string VoucherNumber,
    DateOnly VoucherDate,
    Guid? PartyLedgerId,
    string? PartyName,
    int ItemCount,
    decimal TotalAmount,
    string Narration,
    DeliveryStatus? DeliveryStatus = null,
    string? DeliveryVehicleNumber = null,
    string? DriverName = null,
    DateOnly? ExpectedDeliveryDate = null);

/// <summary>
/// Result returned after successfully converting a Sales Order into a Delivery Note (or any voucher).
/// </summary>
public record ProcessSalesOrderResultDto(
    Guid NewVoucherId,
    string NewVoucherNumber,
    string NewVoucherTypeName);
