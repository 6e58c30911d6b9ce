namespace BranoRel.Application.Features.DealerLocations;

/// <summary>
/// A hub / warehouse / office pin. Lat/Lng nullable as on
/// <see cref="DealerLocationDto"/>.
/// </summary>
public record DispatchLocationDto(
    Guid Id,
    string Name,
    string Kind,
    string? Address,
    decimal? Latitude,
    decimal? Longitude,
    Guid? RouteId,
    string? RouteName,
    string? Remarks,
    bool IsActive);
