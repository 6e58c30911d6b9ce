/*
 * Defines the JSON shapes of the user list and user edit payloads, and a Role enum that is
 * serialized as its name. The generic converter reads a value from its name, ignoring case, or
 * otherwise from a number, and writes it back by name.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ElraTro.Desktop.App.ViewModels;

public sealed record UserListRow(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("email")] string? Email,
    [property: JsonPropertyName("mobile")] string? Mobile,
    [property: JsonPropertyName("note")] string? Note,
    [property: JsonPropertyName("isInactive")] bool IsInactive,
    [property: JsonPropertyName("rolesText")] string RolesText,
    [property: JsonPropertyName("companiesText")] string CompaniesText,
    [property: JsonPropertyName("roleIds")] IReadOnlyList<string> RoleIds,
    [property: JsonPropertyName("companyIds")] IReadOnlyList<string> CompanyIds,
    [property: JsonPropertyName("lastLoginAt")] DateTimeOffset? LastLoginAt);

public sealed record UserListResult(
    [property: JsonPropertyName("items")] IReadOnlyList<UserRow> Items,
    [property: JsonPropertyName("total")] long Total);

/// <summary>
/// Login maps to the userProfileSkinLogin JSON field, and most of the other fields carry a "user"
/// prefix in JSON.
/// </summary>
public sealed record UserEditDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("userProfileSkinLogin")] string Login,
    [property: JsonPropertyName("userMobile")] string? Mobile,
    [property: JsonPropertyName("userManagerSideNote")] string? ManagerSideNote,
    [property: JsonPropertyName("userIsBlockedOrInActive")] bool? IsBlockedOrInActive,
    [property: JsonPropertyName("userSecurityQuestion")] string? SecurityQuestion,
    [property: JsonPropertyName("userSecurityAnswer")] string? SecurityAnswer,
    [property: JsonPropertyName("userIsPartyUser")] bool UserIsPartyUser,
    [property: JsonPropertyName("partyId")] string? PartyId,
    [property: JsonPropertyName("partyName")] string? PartyName);

/// <summary>
/// The attribute makes every serialization of Role go through the string converter below, even when
/// the serializer options list no converters.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<Role>))]
public enum Role
{
    Membership = 0,
    Management = 1,
    System = 2
}

public sealed class JsonStringEnumConverter<TEnum>() : System.Text.Json.Serialization.JsonConverter<TEnum>()
    where TEnum : struct, Enum
{
    public override TEnum Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.String)
        {
            var v = reader.GetString();
            // Because case is ignored, "management" and "MANAGEMENT" both read as Management. A
            // string that matches no name falls through to the number read, and GetInt32 throws on
            // a string token.
            if (Enum.TryParse<TEnum>(v, ignoreCase: true, out var parsed))
            {
                return parsed;
            }
        }

        // Number fallback — eski istemcilerin number göndermesi durumunda patlatmasın.
        return (TEnum)(object)reader.GetInt32();
    }

    public override void Write(Utf8JsonWriter writer, TEnum value, JsonSerializerOptions options)
    {
        // Sunucunun beklediği form Pascal-case string — `Enum.GetName` zaten
        // Pascal-case isimlerini verir; round-trip "Membership"/"Management"/
        // "System".
        writer.WriteStringValue(Enum.GetName(value));
    }
}
