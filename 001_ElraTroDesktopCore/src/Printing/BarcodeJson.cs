using System.Globalization;
using System.Text.Json;

namespace ElraTro.Desktop.Core.Printing;

/// <summary>
/// Tolerant reader for the barcode-label options bag. Every option is optional and a caller may pass
/// <c>null</c> — the renderer must fall back to the defaults, not fail because a setting is missing
/// or malformed.
/// </summary>
internal static class BarcodeJson
{
    public static bool TryRead(string? json, out JsonElement root)
    {
        root = default;
        if (string.IsNullOrWhiteSpace(json))
            return false;
        try
        {
            // The document is disposed when the method returns, so the root element is cloned to
            // stay valid after that.
            using var doc = JsonDocument.Parse(json);
            // Arrays and scalars are rejected so that property lookups on the root cannot throw.
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return false;
            root = doc.RootElement.Clone();
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public static decimal Number(JsonElement root, string name, decimal fallback, decimal min, decimal max)
    {
        if (!root.TryGetProperty(name, out var el))
            return fallback;
        // Numbers sent as JSON strings are also accepted, parsed with the invariant culture.
        decimal? v = el.ValueKind switch
        {
            JsonValueKind.Number when el.TryGetDecimal(out var d) => d,
            JsonValueKind.String when decimal.TryParse(el.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) => d,
            _ => null,
        };
        // An out-of-range value falls back to the default instead of being clamped to the nearest
        // bound.
        return v is { } x && x >= min && x <= max ? x : fallback;
    }

    public static bool Flag(JsonElement root, string name, bool fallback)
    {
        // Only real JSON booleans count; strings such as "true" fall back to the default.
        if (!root.TryGetProperty(name, out var el) || el.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            return fallback;
        return el.GetBoolean();
    }

    public static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;
}
