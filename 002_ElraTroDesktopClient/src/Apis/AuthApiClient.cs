/*
 * Talks to the api/v1/auth endpoints and keeps the shared ITokenStore in step with the server's
 * answers. Login and refresh post a command and write the store only after a success status and a
 * non-null AuthResultDto, so a failed call leaves the stored tokens as they were. Change-password
 * and logout read the stored refresh token, and logout empties the store whatever happens to the
 * request. Most failures raise ApiException carrying the status code and the raw response text.
 */
using BranoRel.Application.Features.Auth.Commands;
using BranoRel.Application.Features.Auth.Dtos;
using System.Net.Http.Json;

namespace ElraTro.Desktop.Client.Apis;

internal class AuthApiClient : IAuthApi
{
    private readonly HttpClient _client;
    private readonly ITokenStore _tokenStore;

    public AuthApiClient(HttpClient client, ITokenStore tokenStore)
    {
        _client = client;
        _tokenStore = tokenStore;
    }

    public async Task<AuthResultDto> LoginAsync(
        string emailOrUsername,
        string password,
        CancellationToken cancellationToken = default)
    {
        // The single input goes into the command's Email field, so whatever the user typed, email
        // or username, is sent under that name.
        var response = await ErpJson.PostAsErpJsonAsync(
            _client,
            "api/v1/auth/login",
            new LoginCommand(
                Email: emailOrUsername,
                Password: password
            ),
            cancellationToken);

        // The body is read as text here so the server's error detail travels inside the exception.
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new ApiException(
                response.StatusCode,
                $"Login failed: {response.StatusCode}",
                body);
        }

        var dto = await ErpJson.ReadErpJsonAsync<AuthResultDto>(
            response.Content, cancellationToken);

        if (dto is null)
        {
            throw await ApiException.FromAsync(
                response,
                "Invalid login response from server");
        }

        // The store is written only after both checks above pass; after a thrown exception the
        // previous session's tokens are still in place.
        _tokenStore.AccessToken = dto.AccessToken;
        _tokenStore.RefreshToken = dto.RefreshToken;
        _tokenStore.ExpiresAtUtc = dto.AccessTokenExpiresAtUtc;

        return dto;
    }

    public async Task<AuthResultDto> RefreshAsync(
        string accessToken,
        string refreshToken,
        CancellationToken cancellationToken = default)
    {
        // Sends the refresh token with a fixed device name and no IP address; the reply replaces
        // all three stored values below.
        var response = await ErpJson.PostAsErpJsonAsync(
            _client,
            "api/v1/auth/refresh",
            new RefreshTokenCommand(
                RefreshToken: refreshToken,
                DeviceName: "ElraTro Desktop",
                IpAddress: null
            ),
            cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new ApiException(
                response.StatusCode,
                $"Token refresh failed: {response.StatusCode}",
                body);
        }

        var dto = await ErpJson.ReadErpJsonAsync<AuthResultDto>(
            response.Content, cancellationToken);

        if (dto is null)
        {
            throw await ApiException.FromAsync(
                response,
                "Invalid token refresh response from server");
        }

        _tokenStore.AccessToken = dto.AccessToken;
        _tokenStore.RefreshToken = dto.RefreshToken;
        _tokenStore.ExpiresAtUtc = dto.AccessTokenExpiresAtUtc;

        return dto;
    }

    /// <summary>Change my password — re-checks the current one, keeps this device signed in.</summary>
    public async Task ChangePasswordAsync(string currentPassword, string newPassword,
        CancellationToken cancellationToken = default)
    {
        // this device's current refresh token rides along so the server keeps this device signed in
        var response = await ErpJson.PostAsErpJsonAsync(_client, "api/v1/auth/change-password",
            new { CurrentPassword = currentPassword, NewPassword = newPassword, _tokenStore.RefreshToken },
            cancellationToken);

        // Success needs no body; any failure status becomes an ApiException holding the response
        // text.
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new ApiException(response.StatusCode, $"Password change failed: {response.StatusCode}", body);
        }
    }

    /// <summary>Keep the current password.</summary>
    public async Task KeepCurrentPasswordAsync(CancellationToken cancellationToken = default)
    {
        // Posts an empty JSON object; only the status code of the answer is checked.
        var response = await ErpJson.PostAsErpJsonAsync(_client,
            "api/v1/auth/keep-current-password", new { }, cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new ApiException(response.StatusCode, $"Could not save your choice: {response.StatusCode}", body);
        }
    }

    /// <summary>Changes my own display name (full name); returns the name now in use.</summary>
    public async Task<string> UpdateMyNameAsync(string fullName, CancellationToken cancellationToken = default)
    {
        var response = await ErpJson.PutAsErpJsonAsync(_client, "api/v1/auth/my-name",
            new { FullName = fullName }, cancellationToken);

        // The body is read before the status check so the same text serves both as error detail
        // and as the JSON parsed below.
        var raw = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new ApiException(response.StatusCode, $"Could not save the name: {response.StatusCode}", raw);
        }

        // the server answers { "fullName": "…" } — read it, falling back to what was asked for
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(raw);
            // Example: a reply of {"fullName":"Store Admin"} returns "Store Admin", while
            // {"fullName":""} or a missing property returns the input trimmed, so "  Admin "
            // becomes "Admin".
            return doc.RootElement.TryGetProperty("fullName", out var n) && n.GetString() is { Length: > 0 } name
                ? name
                : fullName.Trim();
        }
        catch (System.Text.Json.JsonException)
        {
            // A body that is not valid JSON also falls back to the trimmed input instead of
            // failing a save the server already accepted.
            return fullName.Trim();
        }
    }

    /// <summary>The security question an account registered with — to ask the user</summary>
    public async Task<UserSecurityInfoDto> GetSecurityInfoAsync(
        string identifier, CancellationToken cancellationToken = default)
    {
        // The identifier is trimmed then URL-escaped, so " a b " is sent as identifier=a%20b and
        // characters such as & or + cannot break the query string.
        var response = await _client.GetAsync(
            "api/v1/auth/security-info?identifier=" + Uri.EscapeDataString(identifier.Trim()),
            cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new ApiException(response.StatusCode,
                $"Could not look up the account: {response.StatusCode}", body);
        }

        // A success status with a null body is still treated as an error, so callers get either a
        // DTO or an exception.
        return await ErpJson.ReadErpJsonAsync<UserSecurityInfoDto>(response.Content, cancellationToken)
            ?? throw await ApiException.FromAsync(response, "Invalid answer from the server");
    }

    public async Task ResetBySecurityQuestionAsync(
        string identifier, string securityAnswer, string newPassword,
        CancellationToken cancellationToken = default)
    {
        // All three values are trimmed before sending, the new password included, so leading or
        // trailing spaces typed by the user are not part of it.
        var response = await ErpJson.PostAsErpJsonAsync(_client, "api/v1/auth/reset-by-security-question",
            new { Identifier = identifier.Trim(), SecurityAnswer = securityAnswer.Trim(), NewPassword = newPassword.Trim() },
            cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new ApiException(response.StatusCode, $"Password reset failed: {response.StatusCode}", body);
        }
    }

    public async Task LogoutAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            // With no stored refresh token there is nothing for the server to revoke, so the
            // request is skipped.
            if (!string.IsNullOrEmpty(_tokenStore.RefreshToken))
            {
                await ErpJson.PostAsErpJsonAsync(
                    _client,
                    "api/v1/auth/logout",
                    new LogoutCommand(_tokenStore.RefreshToken),
                    cancellationToken);
            }
        }
        finally
        {
            // Runs even when the post throws or is cancelled, so the local session always ends;
            // the logout response itself is not examined.
            _tokenStore.Clear();
        }
    }
}
