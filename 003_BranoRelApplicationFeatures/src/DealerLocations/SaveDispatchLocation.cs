using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Features.DealerLocations;

/// <summary>
/// Latitude and longitude are both optional, so a site can be saved without coordinates.
/// </summary>
public record SaveDispatchLocationRequest(
    string Name,
    string Kind,
    string Address,
    decimal? Latitude,
    decimal? Longitude,
    Guid? RouteId,
    string? Remarks,
    bool IsActive = true);

public record UpdateDealerGpsRequest(
    decimal Latitude,
    decimal Longitude,
    int? AccuracyMetres);

internal static class Bad
{
    /// <summary>
    /// Builds a validation error keyed by one field with a single message, so a caller can reject
    /// one bad input without assembling the error map itself.
    /// </summary>
    public static ValidationAppException Field(string field, string message)
        => new(new Dictionary<string, string[]> { [field] = new[] { message } });
}
