/*
 * Lets users who pass the RequireAdmin policy list registered mobile devices and remove or allow
 * one device by id. Each action delegates to the injected MobileDeviceGate and returns the
 * MobileDevicesDto that the gate produces.
 */
using Asp.Versioning;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Licensing;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

/// <summary>
/// Mobile device registry + seat gate, admin only.
/// </summary>
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/mobile-devices")]
[Authorize(Policy = "RequireAdmin")]
public class MobileDevicesController : BaseApiController
{
    private readonly MobileDeviceGate _gate;
    private readonly ICurrentUserService _user;

    public MobileDevicesController(MobileDeviceGate gate, ICurrentUserService user)
    {
        _gate = gate;
        _user = user;
    }

    [HttpGet]
    public async Task<ActionResult<MobileDevicesDto>> List(CancellationToken ct)
        => Ok(await _gate.ListAsync(ct));

    /// <summary>
    /// Remove also hands the gate the caller's email from ICurrentUserService, while Allow passes
    /// only the device id.
    /// </summary>
    [HttpPost("{id:guid}/remove")]
    public async Task<ActionResult<MobileDevicesDto>> Remove(Guid id, CancellationToken ct)
        => Ok(await _gate.RemoveAsync(id, _user.Email, ct));

    [HttpPost("{id:guid}/allow")]
    public async Task<ActionResult<MobileDevicesDto>> Allow(Guid id, CancellationToken ct)
        => Ok(await _gate.AllowAsync(id, ct));
}
