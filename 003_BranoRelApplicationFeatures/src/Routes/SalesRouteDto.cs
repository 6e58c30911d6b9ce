/*
 * Immutable flat view of a sales route, including optional salesman and vehicle ids with display
 * text, and a customer count.
 */
namespace BranoRel.Application.Features.Routes;

public record SalesRouteDto(
    Guid Id,
    string Name,
    string? Code,
    string? Area,
    string? VisitDays,
    Guid? SalesmanId,
    string? SalesmanName,
    Guid? DefaultVehicleId,
    string? DefaultVehicleNumber,
    int SortOrder,
    string? Remarks,
    bool IsActive,
    int CustomerCount);
