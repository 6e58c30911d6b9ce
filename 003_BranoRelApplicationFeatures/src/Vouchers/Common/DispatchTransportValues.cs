namespace BranoRel.Application.Features.Vouchers.Common;

/// <summary>Dispatch-from and transport / delivery details of a voucher, carried as a single typed value.</summary>
public record DispatchTransportValues(
    string? DispatchFromAddress,
    string? DispatchFromPincode,
    string? DispatchFromState,
    string? TransportMode,
    string? VehicleNumber,
    string? VehicleType,
    string? TransporterId,
    string? TransporterName,
    string? TransportDocNo,
    DateOnly? TransportDocDate,
    decimal? DistanceKm);
