using BranoRel.Application.Features.Auth.Dtos;
using MediatR;

namespace BranoRel.Application.Features.Auth.Commands;

/// <summary>
/// Trades a refresh token for a new token pair; the presented token is rotated away. The mobile
/// device id lets the device gate check the caller on refresh as on sign-in.
/// </summary>
public record RefreshTokenCommand(
    string RefreshToken,
    string? DeviceName = null,
    string? IpAddress = null,
    string? MobileDeviceId = null) : IRequest<AuthResultDto>
{
    /// <summary>The device text stored with the new refresh token (the device name sent).</summary>
    public string? DeviceInfo => DeviceName;
}
