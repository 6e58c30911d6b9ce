using System.Text.Json.Serialization;

namespace BranoRel.Domain.Identity;

public record BeginMfaResult(string SessionToken);
public record VerifyMfaRequest(
    string SessionToken,
    string Method,
    string Code,
    Guid? DeviceIdentifier = null,
    string? DeviceName = null
);

/// <summary>
/// JSON names are fixed by the attributes, so renaming the C# properties does not change the wire
/// format.
/// </summary>
public sealed record MfaLoginRequest(
    [property: JsonPropertyName("deviceIdentifier")]
    Guid? DeviceIdentifier,
    [property: JsonPropertyName("deviceName")]
    string? DeviceName,
    [property: JsonPropertyName("emailVerificationCode")]
    string? EmailVerificationCode);

/// <summary>
/// Login response. <c>PreferredVerificationMethod</c> aktif MFA yöntemini ve
/// WhatsApp TOTP secret'ını taşır.
/// </summary>
public sealed record MfaVerifyResult(
    string AccessToken,
    string? RefreshToken,
    DateTimeOffset ExpiresAtUtc,
    LoginPreferredVerificationMethod? PreferredVerificationMethod = null);

/// <summary>
/// Tüm login 2xx response'larında üst seviyede taşınan kullanıcı alanları.
/// </summary>
public sealed class LoginMainParameters
{
    [JsonPropertyName("userEmail")]
    public string? UserEmail { get; set; }

    [JsonPropertyName("userFullName")]
    public string? UserFullName { get; set; }

    [JsonPropertyName("userGsm")]
    public string? UserGsm { get; set; }

    /// <summary>
    /// Benzersiz kullanıcı kimliği.
    /// </summary>
    [JsonPropertyName("userId")]
    public long? UserId { get; set; }

    /// <summary>
    /// Son girişlerde IP + device fingerprint; yetkili kullanıcı paneli bu
    /// listeyi gösterebilir.
    /// </summary>
    [JsonPropertyName("userLastIpRecords")]
    public IReadOnlyList<string>? UserLastIpRecords { get; set; }

    /// <summary>
    /// Yerel kullanıcı olup olmadığı.
    /// </summary>
    [JsonPropertyName("isUserLocal")]
    public object? IsUserLocal { get; set; }

    /// <summary>
    /// Şifre politikasından muaf mı.
    /// </summary>
    [JsonPropertyName("isUserPasswordPolicyExempt")]
    public object? IsUserPasswordPolicyExempt { get; set; }

    /// <summary>RowVersion (base64 string) — optimistic concurrency.</summary>
    [JsonPropertyName("userRowVersion")]
    public string? UserRowVersion { get; set; }
}
