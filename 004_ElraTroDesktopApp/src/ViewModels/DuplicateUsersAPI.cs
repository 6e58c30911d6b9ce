using System.Text.Json.Serialization;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// Mükerrer kullanıcı tespiti – RPC /ApiMobile/Users/DuplicateUserList.
/// Tam olarak aynı e-posta adreslerini taşıyan grupları döner.
/// </summary>
public sealed record DuplicateUserDto(
    [property: JsonPropertyName("userId")] string UserId,
    [property: JsonPropertyName("userEmail")] string? UserEmail,
    [property: JsonPropertyName("userCreated")] DateTimeOffset? UserCreated,
    [property: JsonPropertyName("userIsBlockedOrInActive")] bool? UserIsBlockedOrInActive);
