/*
 * Covers login, token refresh, logout, password changes, editing the user's own name and password
 * reset by security question. Only login and refresh return an AuthResultDto.
 */
using BranoRel.Application.Features.Auth.Commands;
using BranoRel.Application.Features.Auth.Dtos;

namespace ElraTro.Desktop.Client.Apis;

public interface IAuthApi
{
    Task<AuthResultDto> LoginAsync(string emailOrUsername, string password, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes both the current access token and the refresh token.
    /// </summary>
    Task<AuthResultDto> RefreshAsync(string accessToken, string refreshToken, CancellationToken cancellationToken = default);
    Task LogoutAsync(CancellationToken cancellationToken = default);
    Task ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken cancellationToken = default);
    Task KeepCurrentPasswordAsync(CancellationToken cancellationToken = default);
    Task<string> UpdateMyNameAsync(string fullName, CancellationToken cancellationToken = default);
    /// <summary>
    /// GetSecurityInfoAsync and ResetBySecurityQuestionAsync both take an identifier; the reset
    /// also takes the answer and the new password.
    /// </summary>
    Task<UserSecurityInfoDto> GetSecurityInfoAsync(string identifier, CancellationToken cancellationToken = default);
    Task ResetBySecurityQuestionAsync(string identifier, string securityAnswer, string newPassword, CancellationToken cancellationToken = default);
}
