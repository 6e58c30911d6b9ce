/*
 * Exposes versioned HTTP endpoints for system updates, and every one of them requires an
 * authenticated user. Each action forwards a command or query through the shared Mediator and
 * returns the handler's result as 200 OK, so this class holds no update logic of its own.
 * Publishing and history also need the SystemUpdate.Manage permission. Publishing additionally
 * checks a configuration gate before any command is sent.
 */
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.SystemUpdates.Commands;
using BranoRel.Application.Features.SystemUpdates.Dtos;
using BranoRel.Application.Features.SystemUpdates.Queries;
using Asp.Versioning;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace BranoRel.Api.Controllers;

[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/system-update")]
[Authorize]
public class SystemUpdateController : BaseApiController
{
    [HttpPost("publish")]
    [HasPermission("SystemUpdate.Manage")]
    [ProducesResponseType(typeof(SystemUpdateJobDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<SystemUpdateJobDto>> Publish([FromBody] PublishUpdateRequest request, CancellationToken ct)
    {
        // Env gate: in-app publishing can be switched off per server via
        // SystemUpdate:Enabled (on unless configured otherwise).
        var config = HttpContext.RequestServices.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>();
        // GetValue falls back to true when the key is absent, so only an explicit false setting
        // disables publishing.
        if (!config.GetValue<bool>("SystemUpdate:Enabled", true))
        {
            // Throwing here stops the request before the publish command reaches the Mediator.
            throw new BranoRel.Shared.Exceptions.ConflictException(
                "In-app Publish Update is turned off on this server. Deploy the new build through your hosting pipeline instead.");
        }

        // A missing body makes request null, so Version and ReleaseNotes both go through as null
        // and the handler decides what that means.
        var result = await Mediator.Send(new TriggerPublishUpdateCommand(request?.Version, request?.ReleaseNotes), ct);
        return Ok(result);
    }

    /// <summary>
    /// Only the class-level Authorize applies here, so any signed-in user can read version info
    /// without a permission check.
    /// </summary>
    [HttpGet("version-info")]
    [ProducesResponseType(typeof(SystemVersionInfoDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<SystemVersionInfoDto>> GetVersionInfo(CancellationToken ct)
    {
        var result = await Mediator.Send(new GetSystemVersionInfoQuery(), ct);
        return Ok(result);
    }

    // Thin update probe; `since` is passed through as the caller's last-seen version.
    [HttpGet("app-version")]
    [ProducesResponseType(typeof(BranoRel.Application.Features.SystemUpdates.Queries.AppVersionDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<BranoRel.Application.Features.SystemUpdates.Queries.AppVersionDto>> GetAppVersion(
        [FromQuery] string? since,
        CancellationToken ct)
    {
        // Since stays null when the query string omits it.
        var result = await Mediator.Send(new GetAppVersionQuery(since), ct);
        return Ok(result);
    }

    // Any authenticated user can read status.
    [HttpGet("status/latest")]
    [ProducesResponseType(typeof(SystemUpdateJobDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<SystemUpdateJobDto>> GetLatestStatus(CancellationToken ct)
    {
        var result = await Mediator.Send(new GetSystemUpdateStatusQuery(), ct);
        return Ok(result);
    }

    /// <summary>
    /// Unlike the status endpoint, history needs SystemUpdate.Manage.
    /// </summary>
    [HttpGet("history")]
    [HasPermission("SystemUpdate.Manage")]
    [ProducesResponseType(typeof(IReadOnlyList<SystemUpdateJobDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<IReadOnlyList<SystemUpdateJobDto>>> GetHistory([FromQuery] int take = 20, CancellationToken ct = default)
    {
        // Take defaults to 20 when the query string omits it, and it is forwarded unchanged, with
        // no clamping of zero or negative values here.
        var result = await Mediator.Send(new GetSystemUpdateHistoryQuery(take), ct);
        return Ok(result);
    }
}

/// <summary>
/// Both fields are nullable, so an empty JSON object binds successfully.
/// </summary>
public record PublishUpdateRequest(string? Version, string? ReleaseNotes);
