/*
 * Immutable summary row for one load sheet: counts and totals are always present, while route,
 * vehicle, driver, dispatch and delivery values are optional.
 */
namespace BranoRel.Application.Features.LoadSheets;

public record LoadSheetSummaryDto(
    Guid Id,
    string Number,
    DateOnly SheetDate,
    string Status,
    string? RouteName,
    string? VehicleNumber,
    string? DriverName,
    int TotalParties,
    int TotalBills,
    decimal TotalQuantity,
    decimal TotalAmount,
    decimal TotalWeight,
    DateTimeOffset? DispatchedAtUtc,
    DateTimeOffset? DeliveredAtUtc);
