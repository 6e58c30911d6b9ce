using System.Text.Json;
using System.Text.Json.Serialization;

namespace BranoRel.Shared.Json;

/// <summary>
/// Reads a JSON object into a string dictionary whatever its values are: a string as it is, a
/// number or true/false as its JSON text, null as an empty string, an object or array as its raw
/// JSON. Writes a plain object of strings.
/// </summary>
public sealed class FlexibleDictionaryStringConverter : JsonConverter<Dictionary<string, string>>
{
    public override Dictionary<string, string>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
            return null;
        if (reader.TokenType != JsonTokenType.StartObject)
            throw new JsonException("Expected an object of values.");

        var result = new Dictionary<string, string>();
        while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
        {
            var key = reader.GetString()!;
            reader.Read();
            result[key] = ReadValue(ref reader);
        }
        return result;
    }

    public override void Write(Utf8JsonWriter writer, Dictionary<string, string> value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        foreach (var (key, text) in value)
            writer.WriteString(key, text);
        writer.WriteEndObject();
    }

    internal static string ReadValue(ref Utf8JsonReader reader) => reader.TokenType switch
    {
        JsonTokenType.String => reader.GetString()!,
        JsonTokenType.Null => string.Empty,
        _ => JsonDocument.ParseValue(ref reader).RootElement.GetRawText(),
    };
}
