/*
 * Carries the values for updating one voucher, identified by CompanyId and VoucherId, as a MediatR
 * request whose handler answers with a VoucherDto.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Vouchers.Dtos;
using MediatR;

namespace BranoRel.Application.Features.Vouchers.Commands;

/// <summary>
/// Only CompanyId through Lines must be supplied. Every later parameter is optional and defaults to
/// null, except ShipToSameAsBuyer and AutoAllocateBills, which default to true, so callers that
/// omit them get both behaviours. Because this is a record, commands with equal values compare
/// equal. The Lines and ItemLines lists, however, compare by reference, not by their contents.
/// </summary>
public record UpdateVoucherCommand(
    Guid CompanyId,
    Guid VoucherId,
    DateOnly VoucherDate,
    string Narration,
    string ReferenceNumber,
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
    bool AutoAllocateBills = true) : IRequest<VoucherDto>, ICompanyScopedRequest;
