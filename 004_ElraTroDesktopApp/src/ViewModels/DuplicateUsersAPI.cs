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

/// <summary>
/// One group of accounts sharing an e-mail; Users holds the candidates shown under that group's
/// label.
/// </summary>
public sealed class DuplicateUserGroupRow
{
    public string Label { get; set; } = "";
    public string Note { get; set; } = "";
    public IReadOnlyList<DuplicateUserRow> Users { get; set; } = [];
}

public sealed class DuplicateUserRow
{
    public string Text { get; set; } = "";
    public string LastLoginText { get; set; } = "";
    public string StatusText { get; init; } = "";
    /// <summary>
    /// When non-null, the row is selected for the merge.
    /// </summary>
    public string? KeepText { get; init; }
    public bool ShowKeep { get; set; }
}
