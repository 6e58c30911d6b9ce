using Asp.Versioning;
using BranoRel.Application.Features.Sync;
using BranoRel.Shared.Contracts.Auth;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

[Route("api/v{version:apiVersion}/sync")]
[Authorize]
[ApiVersion("1.0")]
public class SyncController : BaseApiController
{
    /// <summary>Registers this computer for the authenticated user (sync / multi-device tracking).</summary>
    [HttpPost("devices/register")]
    [ProducesResponseType(typeof(SyncDeviceRegistrationApiResponse), 200)]
    public async Task<ActionResult<SyncDeviceRegistrationApiResponse>> RegisterDevice(
        [FromBody] RegisterDeviceApiRequest request, CancellationToken ct)
    {
        var result = await Mediator.Send(new RegisterSyncDeviceCommand(request.MachineName, request.DeviceLabel), ct);
        return Ok(new SyncDeviceRegistrationApiResponse(
            result.DeviceId, result.MachineName, result.DeviceLabel,
            result.RegisteredAtUtc, result.IsActive, result.AccessToken));
    }
}

public record RegisterDeviceApiRequest(string MachineName, string DeviceLabel);

public record SyncDeviceRegistrationApiResponse(
    Guid DeviceId, string MachineName, string DeviceLabel,
    DateTimeOffset RegisteredAtUtc, bool IsActive, string AccessToken);
