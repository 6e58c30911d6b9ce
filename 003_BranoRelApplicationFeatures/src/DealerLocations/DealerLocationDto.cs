namespace BranoRel.Application.Features.DealerLocations;

/// <summary>
/// A dealer (Ledger) row with its captured GPS position — one "pin" on the
/// Dealer Location Map. Location is optional on the record itself; dealers
/// without GPS are counted in <see cref="DealerMapDto.Missing"/>.
/// </summary>
public record DealerLocationDto(
    Guid LedgerId,
    string Name,
    string Address,
    string? PinCode,
    string? PhoneNumber,
    Guid? RouteId,
    string? RouteName,
    Guid? SalesmanId,
    string? SalesmanName,
    decimal? Latitude,
    decimal? Longitude,
    int? AccuracyMetres,
    DateTimeOffset? UpdatedAtUtc,
    string? UpdatedBy,
    bool IsActive);
