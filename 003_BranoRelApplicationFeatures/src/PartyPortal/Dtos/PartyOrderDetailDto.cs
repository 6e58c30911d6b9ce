/*
 * Carries one order's full detail for the party portal: header, lines, pricing and discount
 * breakdown, payment and delivery tracking, invoice number and update history.
 */
using System;
using System.Collections.Generic;

namespace BranoRel.Application.Features.PartyPortal.Dtos;

/// <summary>
/// CanEdit and EditBlockedReason default to false and null. Callers that omit them therefore
/// describe an order that cannot be edited and give no reason.
/// </summary>
public record PartyOrderDetailDto(
    Guid VoucherId,
    string VoucherNumber,
    DateOnly VoucherDate,
    string Status,
    string? Notes,
    IReadOnlyList<PartyOrderDetailLineDto> Lines,
    decimal Subtotal,
    decimal GstAmount,
    string? AppliedOfferTitle,
    decimal OfferDiscount,
    decimal PointsDiscount,
    decimal OrderValue,
    decimal PaidAmount,
    decimal AwaitingCreditAmount,
    string? PaymentStatus,
    string? DeliveryStatus,
    string? TrackingNumber,
    string? CourierName,
    DateOnly? ExpectedDeliveryDate,
    DateOnly? DispatchedDate,
    DateOnly? DeliveredDate,
    string? DeliveryNotes,
    string? DeliveryVehicleNumber,
    string? DriverName,
    string? DriverPhoneNumber,
    string? GpsTrackingId,
    string? InvoiceNumber,
    string? CancelReason,
    IReadOnlyList<PartyOrderUpdateDto> Updates,
    bool CanEdit = false,
    string? EditBlockedReason = null);
