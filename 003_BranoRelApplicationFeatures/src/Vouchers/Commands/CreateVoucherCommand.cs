/*
 * Carries the input for creating one voucher as a positional record sent through MediatR, whose
 * handler for it answers with a VoucherDto. The company, voucher type, date, narration, reference,
 * manual number, idempotency key and account lines must always be passed, though narration and the
 * two numbers may be null. The buyer, consignee, dispatch, transport, party, cashier and
 * sales-order values are optional and default to null.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Vouchers.Dtos;
using MediatR;

namespace BranoRel.Application.Features.Vouchers.Commands;

/// <summary>
/// ItemLines may be null, unlike Lines. ShipToSameAsBuyer and AutoAllocateBills are the only
/// optional values that default to true, so callers who omit them send true.
/// </summary>
public record CreateVoucherCommand(
    Guid CompanyId,
    Guid VoucherTypeId,
    DateOnly VoucherDate,
    string? Narration,
    string? ReferenceNumber,
    string? ManualVoucherNumber,
    Guid IdempotencyKey,
    List<VoucherLineInput> Lines,
    List<VoucherItemLineInput>? ItemLines = null,
    string? BuyerName = null,
    string? BuyerAddress = null,
    string? BuyerState = null,
    string? BuyerGstin = null,
    bool ShipToSameAsBuyer = true,
    string? ConsigneeName = null,
    string? ConsigneeAddress = null,
    string? ConsigneeState = null,
    string? ConsigneeGstin = null,
    string? BuyerPincode = null,
    string? BuyerPhoneNumber = null,
    string? ConsigneePincode = null,
    string? ConsigneePhoneNumber = null,
    string? DispatchFromAddress = null,
    string? DispatchFromPincode = null,
    string? DispatchFromState = null,
    string? TransportMode = null,
    string? VehicleNumber = null,
    string? VehicleType = null,
    string? TransporterId = null,
    string? TransporterName = null,
    string? TransportDocNo = null,
    DateOnly? TransportDocDate = null,
    decimal? DistanceKm = null,
    DateOnly? ApplicableDate = null,
    Guid? PartyLedgerId = null,
    Guid? CreatedByUserId = null,
    Guid? CashierShiftId = null,
    string? CashierName = null,
    bool AutoAllocateBills = true,
    Guid? SourceSalesOrderVoucherId = null)
    : ICompanyScopedRequest, IRequest<VoucherDto>;
