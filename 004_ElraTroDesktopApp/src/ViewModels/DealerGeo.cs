using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>One pin of the dealer map: a dealer (IsLocation false) or a dispatch location.</summary>
public sealed record MapPoint(string Name, decimal Lat, decimal Lon, bool IsLocation, string? Detail);

/// <summary>
/// The GPS of a dealer or location as people have it: a pasted Google Maps / OpenStreetMap link or
/// typed "latitude, longitude"; and the links and map page made from it.
/// </summary>
public static class DealerGeo
{
    private const string Num = @"(-?\d{1,3}(?:\.\d+)?)";

    // Tried in order: Google's place pin (!3d…!4d…), @lat,lon, q= / ll= / query= / destination=,
    // OpenStreetMap's mlat/mlon and #map=zoom/lat/lon, then a bare "lat, lon".
    private static readonly Regex[] Patterns =
    {
        new(@"!3d" + Num + @"!4d" + Num),
        new(@"@" + Num + @"," + Num),
        new(@"[?&](?:q|ll|query|destination)=" + Num + @"(?:,|%2C)\s*" + Num, RegexOptions.IgnoreCase),
        new(@"mlat=" + Num + @"&mlon=" + Num),
        new(@"#map=\d+/" + Num + @"/" + Num),
        new(@"^\s*" + Num + @"\s*[,;\s]\s*" + Num + @"\s*$"),
    };

    /// <summary>The point the text names; null when none can be read or it is off the globe.</summary>
    public static (decimal Lat, decimal Lon)? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var t = WebUtility.UrlDecode(text.Trim());
        foreach (var p in Patterns)
        {
            var m = p.Match(t);
            if (!m.Success) continue;
            var lat = decimal.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            var lon = decimal.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            if (lat is < -90 or > 90 || lon is < -180 or > 180) return null;
            return (Math.Round(lat, 6), Math.Round(lon, 6));
        }
        return null;
    }

    /// <summary>"12.971599, 77.594563".</summary>
    public static string Format(decimal lat, decimal lon) =>
        string.Create(CultureInfo.InvariantCulture, $"{lat:0.######}, {lon:0.######}");

    /// <summary>Google Maps at the point, or directions to it.</summary>
    public static string MapsLink(decimal lat, decimal lon, bool directions)
    {
        var at = string.Create(CultureInfo.InvariantCulture, $"{lat:0.######},{lon:0.######}");
        return directions
            ? "https://www.google.com/maps/dir/?api=1&destination=" + at
            : "https://www.google.com/maps/search/?api=1&query=" + at;
    }

    /// <summary>A page with every point as a pin (OpenStreetMap tiles through Leaflet), dealers blue, locations red.</summary>
    public static string MapHtml(string title, IEnumerable<MapPoint> points)
    {
        static string Js(string? s) => System.Text.Json.JsonSerializer.Serialize(s ?? string.Empty);
        var list = points.ToList();
        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>").Append(WebUtility.HtmlEncode(title)).Append("</title>")
          .Append("<link rel=\"stylesheet\" href=\"https://unpkg.com/leaflet@1.9.4/dist/leaflet.css\"/>")
          .Append("<script src=\"https://unpkg.com/leaflet@1.9.4/dist/leaflet.js\"></script>")
          .Append("<style>html,body,#map{height:100%;margin:0}</style></head><body><div id=\"map\"></div><script>")
          .Append("var map=L.map('map');L.tileLayer('https://tile.openstreetmap.org/{z}/{x}/{y}.png',{maxZoom:19,attribution:'&copy; OpenStreetMap'}).addTo(map);var b=[];");
        foreach (var p in list)
        {
            var at = string.Create(CultureInfo.InvariantCulture, $"[{p.Lat},{p.Lon}]");
            sb.Append("b.push(").Append(at).Append(");L.circleMarker(").Append(at)
              .Append(",{radius:8,color:'").Append(p.IsLocation ? "#D32F2F" : "#1565C0").Append("'}).addTo(map).bindPopup(")
              .Append(Js(WebUtility.HtmlEncode(p.Name) + (string.IsNullOrWhiteSpace(p.Detail) ? "" : "<br>" + WebUtility.HtmlEncode(p.Detail))))
              .Append(");");
        }
        sb.Append(list.Count == 0 ? "map.setView([20.59,78.96],5);" : "map.fitBounds(b,{padding:[30,30],maxZoom:15});")
          .Append("</script></body></html>");
        return sb.ToString();
    }
}
