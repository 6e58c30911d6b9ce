/*
 * Input for saving a load sheet: vehicle and driver each take a nullable id and nullable text,
 * plus a list of voucher ids.
 */
namespace BranoRel.Application.Features.LoadSheets;

public record SaveLoadSheetRequest(
    DateOnly SheetDate,
    Guid? RouteId,
    Guid? VehicleId,
    string? VehicleNumber,
    Guid? DriverId,
    string? DriverName,
    string? DriverPhone,
    string? HelperName,
    string? Remarks,
    List<Guid> VoucherIds);
