using System.Text.Json;
using System.Text.Json.Serialization;

namespace BranoRel.Application.Features.Designer.Layouts;

/// <summary>
/// A print layout as stored in <c>PrintLayout.LayoutJson</c>: the page set-up and the bands laid
/// out on it in their order.
/// </summary>
public sealed class PrintLayoutDefinition
{
    /// <summary>The JSON shape of a stored layout (camelCase; nulls left out).</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public PageSetup Page { get; set; } = new();
    public List<LayoutBand> Bands { get; set; } = new();

    /// <summary>Reads a stored layout; anything that is not a layout throws <see cref="PrintLayoutException"/>.</summary>
    public static PrintLayoutDefinition Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) throw new PrintLayoutException("The layout is empty.");
        PrintLayoutDefinition? layout;
        try
        {
            layout = JsonSerializer.Deserialize<PrintLayoutDefinition>(json, Json);
        }
        catch (JsonException ex)
        {
            throw new PrintLayoutException("The layout is not valid: " + ex.Message);
        }
        if (layout is null) throw new PrintLayoutException("The layout is empty.");

        // A stored null list or page reads as an empty one.
        layout.Page ??= new PageSetup();
        layout.Bands ??= new List<LayoutBand>();
        layout.Bands.RemoveAll(b => b is null);
        foreach (var band in layout.Bands)
        {
            band.Elements ??= new List<LayoutElement>();
            band.HeaderElements ??= new List<LayoutElement>();
            band.Elements.RemoveAll(e => e is null);
            band.HeaderElements.RemoveAll(e => e is null);
        }
        return layout;
    }

    public string ToJson() => JsonSerializer.Serialize(this, Json);
}
