/*
 * Gives sync code one shared JSON setup for serializing and deserializing payloads, plus a SHA-256
 * text hash and a whitespace- and case-insensitive name key that the master resolver uses to match
 * names.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BranoRel.Application.Features.BranchSync.Services;

/// <summary>
/// Deterministic serializer for sync payloads and hashes: compact output and
/// enums as strings so contracts stay consistent (SPEC §31.3).
/// </summary>
public static class SyncJson
{
    public static readonly JsonSerializerOptions Options = CreateOptions();

    private static JsonSerializerOptions CreateOptions()
    {
        // Web defaults give camelCase property names and case-insensitive reads.
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            WriteIndented = false,
        };
        options.Converters.Add(new JsonStringEnumConverter());
        return options;
    }

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);

    public static T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);

    public static string Sha256(string text)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(text));
        // UTF-8 bytes hashed, returned as 64 lowercase hex characters.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Splitting on any whitespace and dropping empty parts collapses runs of spaces, so "  acme
    /// steel " becomes "ACME STEEL"; null becomes an empty key.
    /// </summary>
    public static string NameKey(string? name) => string.Join(' ', (name ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();
}
