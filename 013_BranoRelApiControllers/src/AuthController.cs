/*
 * Exposes versioned HTTP endpoints for sign-in, token refresh, sign-out, password recovery and
 * account settings, each sending a command or query through the mediator and wrapping the
 * handler's result in an HTTP response. Login and refresh also pass the request's mobile device id
 * through MobileDeviceGate: a check before the command is sent, then a record of the device
 * against the returned user. The class-level "auth" rate limit applies unless an action names the
 * "session" policy, which then takes its place. Five actions allow anonymous callers, register
 * needs the "RequireAdmin" policy, and the rest need any signed-in user.
 */
using BranoRel.Application.Features.Auth.Commands;
using BranoRel.Application.Features.Auth.Dtos;
using BranoRel.Application.Features.Auth.Queries;
using BranoRel.Application.Features.Licensing;
using Asp.Versioning;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;

namespace BranoRel.Api.Controllers;

[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/auth")]
[EnableRateLimiting("auth")]
public class AuthController : BaseApiController
{
    [HttpPost("register")]
    [Authorize(Policy = "RequireAdmin")]
    [ProducesResponseType(typeof(AuthResultDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<AuthResultDto>> Register(RegisterCommand command, CancellationToken ct)
    {
        var result = await Mediator.Send(command, ct);
        return Ok(result);
    }

    [HttpPost("login")]
    [AllowAnonymous]
    [ProducesResponseType(typeof(AuthResultDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<AuthResultDto>> Login(
        LoginCommand command,
        [FromServices] MobileDeviceGate mobileDevices,
        CancellationToken ct)
    {
        // Awaited before the command is sent, so the login handler runs only once this check has
        // returned.
        await mobileDevices.EnsureAllowedAsync(command.MobileDeviceId, ct);
        var result = await Mediator.Send(command, ct);
        // Record the device ONLY after a successful sign-in so a cap hit fails
        // the login, not the admin-facing device listing.
        await mobileDevices.RecordAsync(
            command.MobileDeviceId, command.MobileDeviceName, result.UserId, result.FullName, ct);
        return Ok(result);
    }

    [HttpPost("refresh")]
    [EnableRateLimiting("session")]
    [AllowAnonymous]
    [ProducesResponseType(typeof(AuthResultDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<AuthResultDto>> Refresh(
        RefreshTokenCommand command,
        [FromServices] MobileDeviceGate mobileDevices,
        CancellationToken ct)
    {
        // Same gate as login, so a refresh also runs only after the device check has returned.
        await mobileDevices.EnsureAllowedAsync(command.MobileDeviceId, ct);
        var result = await Mediator.Send(command, ct);
        // Name is unknown on refresh (no request field); keep whatever is stored.
        await mobileDevices.RecordAsync(command.MobileDeviceId, null, result.UserId, result.FullName, ct);
        return Ok(result);
    }

    [HttpPost("logout")]
    [EnableRateLimiting("session")]
    [AllowAnonymous]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public async Task<IActionResult> Logout(LogoutCommand command, CancellationToken ct)
    {
        await Mediator.Send(command, ct);
        return NoContent();
    }

    [HttpGet("security-info")]
    [AllowAnonymous]
    [ProducesResponseType(typeof(UserSecurityInfoDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<UserSecurityInfoDto>> GetSecurityInfo([FromQuery] string identifier, CancellationToken ct)
    {
        // The identifier arrives on the query string and is wrapped in a query; whatever the
        // handler returns is sent back with 200.
        var result = await Mediator.Send(new GetSecurityQuestionQuery(identifier), ct);
        return Ok(result);
    }

    [HttpPost("reset-by-security-question")]
    [AllowAnonymous]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public async Task<IActionResult> ResetBySecurityQuestion(ResetPasswordBySecurityQuestionCommand command, CancellationToken ct)
    {
        await Mediator.Send(command, ct);
        return NoContent();
    }

    [HttpPost("change-password")]
    [Authorize]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public async Task<IActionResult> ChangePassword(ChangePasswordRequest request, CancellationToken ct)
    {
        // The request is unpacked into the command field by field; a body without RefreshToken
        // passes null.
        await Mediator.Send(new ChangePasswordCommand(request.CurrentPassword, request.NewPassword, request.RefreshToken), ct);
        return NoContent();
    }

    [HttpPut("my-name")]
    [EnableRateLimiting("session")]
    [Authorize]
    [ProducesResponseType(typeof(MyNameResponse), StatusCodes.Status200OK)]
    public async Task<ActionResult<MyNameResponse>> UpdateMyName(UpdateMyNameRequest request, CancellationToken ct)
    {
        // A missing FullName becomes an empty string so the command never gets null, and the reply
        // carries the name the handler returns rather than the one submitted.
        var fullName = await Mediator.Send(new UpdateMyNameCommand(request.FullName ?? string.Empty), ct);
        return Ok(new MyNameResponse(fullName));
    }

    [HttpPost("keep-current-password")]
    [EnableRateLimiting("session")]
    [Authorize]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public async Task<IActionResult> KeepCurrentPassword(CancellationToken ct)
    {
        await Mediator.Send(new KeepCurrentPasswordCommand(), ct);
        return NoContent();
    }

    [HttpPut("default-company")]
    [Authorize]
    [ProducesResponseType(typeof(DefaultCompanyResponse), StatusCodes.Status200OK)]
    public async Task<ActionResult<DefaultCompanyResponse>> SetDefaultCompany(SetDefaultCompanyRequest request, CancellationToken ct)
    {
        // CompanyId may be null, and the reply echoes the id the handler returns, which may differ
        // from or clear the requested one.
        var companyId = await Mediator.Send(new SetDefaultCompanyCommand(request.CompanyId), ct);
        return Ok(new DefaultCompanyResponse(companyId));
    }
}

/// <summary>
/// RefreshToken is optional and defaults to null when the client leaves it out.
/// </summary>
public record ChangePasswordRequest(
    string CurrentPassword,
    string NewPassword,
    string? RefreshToken = null
);

public record SetDefaultCompanyRequest(Guid? CompanyId);

public record UpdateMyNameRequest(string FullName);

public record MyNameResponse(string FullName);

public record DefaultCompanyResponse(Guid? DefaultCompanyId);
