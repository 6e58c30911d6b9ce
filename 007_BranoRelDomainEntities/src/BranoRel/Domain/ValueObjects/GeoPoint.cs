namespace BranoRel.Domain.ValueObjects;

/// <summary>
/// A map position in decimal degrees. <see cref="Check"/> refuses a latitude outside -90..90 or a
/// longitude outside -180..180, and gives back the pair rounded to six places (about 0.1 m),
/// which is what gets stored.
/// </summary>
public static class GeoPoint
{
    public const int Decimals = 6;

    public static (decimal Latitude, decimal Longitude) Check(decimal latitude, decimal longitude)
    {
        if (latitude is < -90m or > 90m)
            throw new ArgumentOutOfRangeException(nameof(latitude), latitude, "Latitude must be between -90 and 90.");
        if (longitude is < -180m or > 180m)
            throw new ArgumentOutOfRangeException(nameof(longitude), longitude, "Longitude must be between -180 and 180.");
        return (Math.Round(latitude, Decimals), Math.Round(longitude, Decimals));
    }
}
