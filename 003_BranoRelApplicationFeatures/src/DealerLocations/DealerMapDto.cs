namespace BranoRel.Application.Features.DealerLocations;

/// <summary>
/// Dealer pins plus the hub/warehouse pins, and the counts of dealers with
/// and without a GPS position, kept in one payload.
/// </summary>
public record DealerMapDto(
    IReadOnlyList<DealerLocationDto> Dealers,
    IReadOnlyList<DispatchLocationDto> Locations,
    int WithGps,
    int Missing);
