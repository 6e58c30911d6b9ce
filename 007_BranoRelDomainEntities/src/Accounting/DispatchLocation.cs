/*
 * Stores a company's named dispatch point with an optional address, map position, route, kind,
 * remarks and an active flag. The constructor sets only the company and name. Update rewrites
 * everything else in one call: it cleans text through CleanName and Clip, maps the kind onto the
 * Kinds list, and accepts coordinates only as a pair checked by GeoPoint.Check.
 */
using BranoRel.Domain.Common;
using BranoRel.Domain.ValueObjects;

namespace BranoRel.Domain.Entities.Accounting;

/// <summary>
/// A named, permanent point on the delivery plan — the company's own depots, warehouses, markets and landmarks.
/// </summary>
public class DispatchLocation : BaseAuditableEntity, ICompanyScoped
{
    public const int MaxNameLength = 100;
    public const int MaxAddressLength = 300;
    public const int MaxRemarksLength = 500;

    public Guid CompanyId { get; private set; }
    public string Name { get; private set; } = string.Empty;
    public string? Address { get; private set; }

    /// <summary>null = the place is known by name but not (yet) on a map.</summary>
    public decimal? Latitude { get; private set; }
    public decimal? Longitude { get; private set; }

    /// <summary>The route through here, if there is one.</summary>
    public Guid? RouteId { get; private set; }

    /// <summary>One of <see cref="Kinds"/>.</summary>
    public string Kind { get; private set; } = "Depot";
    public string? Remarks { get; private set; }
    public bool IsActive { get; private set; } = true;

    private DispatchLocation() { }

    public DispatchLocation(Guid companyId, string name)
    {
        if (companyId == Guid.Empty) throw new ArgumentException("Company is required.", nameof(companyId));
        CompanyId = companyId;
        Name = CleanName(name);
    }

    public void Update(string name, string? kind, string? address,
        decimal? latitude, decimal? longitude, Guid? routeId, string? remarks, bool isActive)
    {
        Name = CleanName(name);
        // Matching is trimmed and case-insensitive and stores the list's own spelling, so " market
        // AREA " becomes "Market area". A null or unknown kind becomes "Other", not the initial
        // "Depot".
        Kind = Kinds.FirstOrDefault(k => k.Equals(kind?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? "Other";
        Address = Clip(address, MaxAddressLength);
        // Name, Kind and Address are already assigned by this point, so a throw here leaves those
        // three changed on the instance.
        if (latitude.HasValue != longitude.HasValue)
            throw new ArgumentException("Give both latitude and longitude, or neither.", nameof(latitude));
        if (latitude.HasValue && longitude.HasValue)
        {
            // The pair returned by GeoPoint.Check is stored, not the raw inputs.
            var (checkedLatitude, checkedLongitude) = GeoPoint.Check(latitude.Value, longitude.Value);
            Latitude = checkedLatitude;
            Longitude = checkedLongitude;
        }
        else
        {
            Latitude = null;
            Longitude = null;
        }
        // Guid.Empty is treated like null, so either value clears the route link.
        RouteId = routeId is null || routeId == Guid.Empty ? null : routeId;
        Remarks = Clip(remarks, MaxRemarksLength);
        IsActive = isActive;
    }

    /// <summary>
    /// A null or blank name throws; otherwise it is trimmed and cut to MaxNameLength, so a
    /// 120-character name keeps its first 100 characters.
    /// </summary>
    private static string CleanName(string name)
    {
        var t = (name ?? string.Empty).Trim();
        if (t.Length == 0) throw new ArgumentException("Location name is required.", nameof(name));
        return t.Length <= MaxNameLength ? t : t[..MaxNameLength];
    }

    /// <summary>
    /// Works like CleanName but for optional text: blank input gives null instead of throwing, and
    /// longer input is cut to max.
    /// </summary>
    private static string? Clip(string? s, int max)
    {
        var t = s?.Trim();
        return string.IsNullOrEmpty(t) ? null : t.Length <= max ? t : t[..max];
    }

    /// <summary>What kind of place it is. "Other" is the fallback.</summary>
    public static readonly string[] Kinds =
        ["Depot", "Warehouse", "Branch", "Office", "Market area", "Landmark", "Other"];
}
