/*
 * Carries one voucher's header, debit and credit totals, ledger lines and item lines as an
 * immutable positional record, with optional e-invoice, buyer and consignee, transport,
 * delivery-tracking, cashier and creation fields. The first fourteen parameters are required, so
 * callers must pass them in order, while everything after ItemLines has a default and can be set
 * by name or left out.
 */
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Vouchers.Dtos;

/// <summary>
/// Record equality compares every member by value, but Lines and ItemLines are reference types, so
/// two DTOs with equal-content collections are equal only when they share the same collection
/// instances. Among the defaulted parameters, ShipToSameAsBuyer defaults to true, IsRegularized to
/// false, and every other one to null.
/// </summary>
public record VoucherDto(
    Guid Id,
    Guid CompanyId,
    Guid VoucherTypeId,
    string VoucherTypeName,
    VoucherCategory VoucherCategory,
    string VoucherNumber,
    DateOnly VoucherDate,
    string? Narration,
    string? ReferenceNumber,
    VoucherStatus Status,
    decimal DebitTotal,
    decimal CreditTotal,
    IReadOnlyCollection<VoucherLineDto> Lines,
    IReadOnlyCollection<VoucherItemLineDto> ItemLines,
    // e-Invoice (IRN) details.
    string? Irn = null,
    string? IrnAckNo = null,
    DateOnly? IrnAckDate = null,
    string? IrnQrCode = null,
    string? BuyerName = null,
    string? BuyerAddress = null,
    string? BuyerState = null,
    string? BuyerGstin = null,
    bool ShipToSameAsBuyer = true,
    string? ConsigneeName = null,
    string? ConsigneeAddress = null,
    string? ConsigneeState = null,
    string? ConsigneeGstin = null,
    // Buyer / consignee / dispatch addresses.
    string? BuyerPincode = null,
    string? BuyerPhoneNumber = null,
    string? ConsigneePincode = null,
    string? ConsigneePhoneNumber = null,
    string? DispatchFromAddress = null,
    string? DispatchFromPincode = null,
    // Transport details.
    string? TransportMode = null,
    string? VehicleNumber = null,
    string? VehicleType = null,
    string? TransporterId = null,
    string? TransporterName = null,
    string? TransportDocNo = null,
    DateOnly? TransportDocDate = null,
    decimal? DistanceKm = null,
    // Day Book details.
    DateOnly? ApplicableDate = null,
    bool IsRegularized = false,
    Guid? RegularizedIntoVoucherId = null,
    Guid? PartyLedgerId = null,
    string? PartyLedgerName = null,
    DeliveryStatus? DeliveryStatus = null,
    string? TrackingNumber = null,
    string? CourierName = null,
    DateOnly? ExpectedDeliveryDate = null,
    DateOnly? DispatchedDate = null,
    DateOnly? DeliveredDate = null,
    string? DeliveryNotes = null,
    string? DeliveryVehicleNumber = null,
    string? DriverName = null,
    string? DriverPhoneNumber = null,
    string? GpsTrackingId = null,
    Guid? ConvertedToInvoiceVoucherId = null,
    string? DispatchFromState = null,
    Guid? CashierShiftId = null,
    string? CashierName = null,
    string? OwnedByBranch = null,
    DateTimeOffset? CreatedAtUtc = null,
    string? CreatedByName = null,
    string? CollectedBy = null);
