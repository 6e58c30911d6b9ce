namespace ElraTro.Desktop.Client;

/// <summary>
/// Every setter except ExpiresAtUtc raises TokenChanged, so one refresh fires the event twice:
/// first for the refresh token, then for the access token.
/// </summary>
public class InMemoryTokenStore : ITokenStore
{
    private string? _accessToken;
    private string? _refreshToken;
    private DateTimeOffset? _expiresAtUtc;

    public string? AccessToken
    {
        get => _accessToken;
        set { _accessToken = value; TokenChanged?.Invoke(); }
    }

    public string? RefreshToken
    {
        get => _refreshToken;
        set { _refreshToken = value; TokenChanged?.Invoke(); }
    }

    public DateTimeOffset? ExpiresAtUtc
    {
        get => _expiresAtUtc;
        // Deliberately NOT raising TokenChanged: writers set it BEFORE assigning AccessToken
        // (the event signal), so listeners already observe a complete triple. Raising here would
        // fire once per set with half-old/half-new state.
        set => _expiresAtUtc = value;
    }

    /// <summary>
    /// Checks only that a token exists, not that it is unexpired.
    /// </summary>
    public bool HasValidToken => !string.IsNullOrEmpty(AccessToken);

    public void Clear()
    {
        // The fields are cleared directly so listeners get one TokenChanged after all three are
        // null, not three partial updates.
        _accessToken = null;
        _refreshToken = null;
        _expiresAtUtc = null;
        TokenChanged?.Invoke();
    }

    public event Action? TokenChanged;
}
