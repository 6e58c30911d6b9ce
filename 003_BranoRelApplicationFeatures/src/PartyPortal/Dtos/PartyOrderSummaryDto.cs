using System;

namespace BranoRel.Application.Features.PartyPortal.Dtos;

/// <summary>
/// One row for a party looking at one of their orders (read-only).
/// Surfaces just the fields the party needs to track delivery — total + status
/// plus the fulfillment fields (delivery status, tracking, courier,
/// dates). The party never sees internal-only fields like TallyMasterId or
/// SaleOrderEntryLineId.
/// <para>
/// Also carries <see cref="OrderValue"/>, <see cref="PaidAmount"/>,
/// <see cref="AwaitingCreditAmount"/>, <see cref="PaymentStatus"/> (rolled up
/// across vouchers under this voucher&apos;s Sales Order via
/// <c>ISalesOrderQueryService</c>). Defaults preserve back-compat.
/// </para>
/// </summary>
public record PartyOrderSummaryDto(
    Guid     VoucherId,
    string   VoucherNumber,
    DateOnly VoucherDate,
    string   Status,
    decimal  TotalAmount,
    int      ItemCount,
    string   DeliveryStatus,
    string?  TrackingNumber,
    string?  CourierName,
    DateOnly? ExpectedDeliveryDate,
    DateOnly? DispatchedDate,
    DateOnly? DeliveredDate,
    string?  DeliveryNotes,

    /// <summary>Typed delivery-detail columns surfaced from
    /// the SaleOrderEntry header (copied at voucher POST). Optional; null
    /// for vouchers that didn&apos;t copy them.</summary>
    string?  DeliveryVehicleNumber = null,
    string?  DriverName            = null,
    string?  DriverPhoneNumber     = null,
    string?  GpsTrackingId         = null,

    // ── Payment summary (rolled up across the SO) ──
    decimal OrderValue         = 0m,    // SO grand total
    decimal PaidAmount         = 0m,    // sum of ReceiptAllocation across this voucher's vouchers
    decimal AwaitingCreditAmount = 0m,  // OrderValue - PaidAmount (floored at 0)
    string  PaymentStatus      = "Unpaid",

    // ── Cancellation reason ──
    string? CancelReason = null);
