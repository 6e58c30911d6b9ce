namespace BranoRel.Domain.Identity;

public enum MfaVerifyMethod
{
    Email = 1,
    Sms = 2
}

public record LoginMfaRequest(
    string Login,
    string Password,
    Guid? DeviceId,
    string? DeviceName);

/// <summary>
/// Method is a free string, not MfaVerifyMethod, so values outside the enum pass through unchecked.
/// </summary>
public record LoginVerifyMfaRequest(
    string SessionToken,
    string Method,               // "sms" | "email" | "whatsAppCode"
    string Code,
    Guid? DeviceIdentifier,
    string? DeviceName);

public record LoginVerifyMfaResult(
    string AccessToken,
    string? RefreshToken,
    DateTimeOffset ExpiresAtUtc);

/// <summary>
/// Login akışındaki kullanıcının MFA tercihi. Login sonucunda dönen
/// <c>PreferredVerificationMethod</c> bu modeli kullanır.
///
/// WhatsApp TOTP secret'ı <c>SecretCode</c> ile login response'unda taşınır.
/// </summary>
public record LoginPreferredVerificationMethod(
    int Id,
    string? CodeMessageType,
    string? Method,
    int IntervalSecond,
    int MaxSkipAttempt,
    string? Code,
    string? SecretCode);
