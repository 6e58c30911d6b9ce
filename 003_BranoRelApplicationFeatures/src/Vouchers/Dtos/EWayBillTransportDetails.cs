namespace BranoRel.Application.Features.Vouchers.Dtos;

/// <summary>Transport details for generating EWay Bill via IRN API</summary>
public record EWayBillTransportDetails(
    string? TransporterId,
    string? TransporterName,
    string? TransMode,
    decimal DistanceKm,
    string? VehicleNumber,
    string? VehicleType,
    string? TransDocNo,
    DateOnly? TransDocDate
);
