namespace BranoRel.Application.Common.Interfaces;

/// <summary>Access + refresh token pair returned to the client.</summary>
public record TokenPair(string AccessToken, string RefreshToken, DateTimeOffset AccessTokenExpiresAtUtc);
