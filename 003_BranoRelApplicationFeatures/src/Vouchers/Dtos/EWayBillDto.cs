namespace BranoRel.Application.Features.Vouchers.Dtos;

using System.Collections.Generic;

/// <summary>Document data for e-Way Bill generation.</summary>
public record EWayBillDto(
    string SupplyType,
    string SubSupplyType,
    string DocType,
    string DocNo,
    string DocDate,
    string FromGstin,
    string FromTrdName,
    string FromAddr1,
    string FromPincode,
    string FromStateCode,
    string ToGstin,
    string ToTrdName,
    string ToAddr1,
    string ToPincode,
    string ToStateCode,
    IReadOnlyList<EWayBillItemDto> ItemList,
    decimal TotalValue,
    decimal CgstValue,
    decimal SgstValue,
    decimal IgstValue,
    decimal TotInvValue,
    string? TransporterId,
    string? TransporterName,
    string TransMode,
    decimal TransDistance,
    string VehicleNumber,
    string VehicleType,
    string? TransDocNo,
    string? TransDocDate,
    bool IsMandatory = false);
