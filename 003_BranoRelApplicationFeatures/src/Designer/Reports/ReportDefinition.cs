/*
 * Keeps a saved report as one JSON document: Parse reads text into a ReportDefinition and ToJson
 * writes it back, both using the shared Json options. Any blank or unreadable input becomes a
 * ReportDesignException carrying a message the caller can show. Columns, filters and sorts are
 * plain property bags whose defaults fill in whatever the JSON leaves out.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BranoRel.Application.Features.Designer.Reports;

// The persisted report. A saved report is a single version-tagged JSON document.
public sealed class ReportDefinition
{
    public int Version { get; set; } = 1;
    public string Source { get; set; } = ReportSources.Vouchers;
    public List<ReportColumn> Columns { get; set; } = new();
    public List<ReportFilter> Filters { get; set; } = new();
    public List<string> GroupBy { get; set; } = new();
    public List<ReportSort> Sort { get; set; } = new();

    // FORMULA FILTER. One boolean expression kept as a sibling of Filters.
    public string? FilterFormula { get; set; }

    public bool ShowGrandTotal { get; set; } = true;

    // PRESENTATION OPTIONS - per-report switches.
    public bool SummaryOnly { get; set; }
    public int Top { get; set; }

    /// <summary>
    /// Parse and ToJson share these options so both use camel-case names. Reading also accepts any
    /// name casing and numbers sent as strings, such as "top": "10". Writing drops null properties,
    /// such as an unset FilterFormula. Nesting deeper than 16 levels fails as a JsonException.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        MaxDepth = 16
    };

    public static ReportDefinition Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            // A blank definition fails with a message the caller can show.
            throw new ReportDesignException("The report definition is empty.");
        }

        try
        {
            // The literal JSON null deserializes to null rather than throwing, so it gets the same
            // message as blank text.
            return JsonSerializer.Deserialize<ReportDefinition>(json, Json)
                   ?? throw new ReportDesignException("The report definition is empty.");
        }
        catch (JsonException ex)
        {
            // The parser's message is appended so the caller can see why reading failed.
            throw new ReportDesignException("The report definition could not be read: " + ex.Message);
        }
    }

    public string ToJson() => JsonSerializer.Serialize(this, Json);
}

public sealed class ReportColumn
{
    /// <summary>
    /// The first 8 hex characters of a new GUID. A column read from JSON that carries an id keeps
    /// that id, because the setter runs after this initializer.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Label { get; set; } = string.Empty;

    public string? Field { get; set; }
    public string? Formula { get; set; }
    public string? Format { get; set; }
    public string? Type { get; set; }

    public string? Total { get; set; } = "none";

    public int Width { get; set; }
    public bool Hidden { get; set; }
}

public sealed class ReportFilter
{
    public string? Value { get; set; }
    public string? Value2 { get; set; }
    public string Field { get; set; } = string.Empty;

    public string Op { get; set; } = "eq";
}

public sealed class ReportSort
{
    public string Key { get; set; } = string.Empty;
    public bool Desc { get; set; }
}

public sealed class ReportDesignException : Exception
{
    public ReportDesignException(string message) : base(message)
    {
    }
}
