using System.Text.Json;
using System.Text.Json.Serialization;

namespace BranoRel.Shared.Json;

/// <summary>
/// Reads a JSON array of objects (spreadsheet rows) into string dictionaries, each value read as
/// <see cref="FlexibleDictionaryStringConverter"/> does; a null row reads as an empty one.
/// </summary>
public sealed class FlexibleDictionaryListConverter : JsonConverter<List<Dictionary<string, string>>>
{
    private static readonly FlexibleDictionaryStringConverter Row = new();

    public override List<Dictionary<string, string>>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
            return null;
        if (reader.TokenType != JsonTokenType.StartArray)
            throw new JsonException("Expected an array of rows.");

        var rows = new List<Dictionary<string, string>>();
        while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
            rows.Add(Row.Read(ref reader, typeof(Dictionary<string, string>), options) ?? new Dictionary<string, string>());
        return rows;
    }

    public override void Write(Utf8JsonWriter writer, List<Dictionary<string, string>> value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        foreach (var row in value)
            Row.Write(writer, row, options);
        writer.WriteEndArray();
    }
}
