/*
 * Reads, opens and closes support access for the calling user, with each action forwarding a
 * request object to Mediator and returning its result with 200. No request carries a company or
 * user id, and opening passes only the hour count from the body.
 */
using Asp.Versioning;
using BranoRel.Application.Features.SupportAccess;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

[Route("api/v{version:apiVersion}/support-access")]
[Authorize]
[ApiVersion("1.0")]
public class SupportAccessController : BaseApiController
{
    [HttpGet]
    public async Task<ActionResult<SupportAccessStatusDto>> Get(CancellationToken ct)
    {
        var result = await Mediator.Send(new GetSupportAccessQuery(), ct);
        return Ok(result);
    }

    [HttpPost]
    public async Task<ActionResult<SupportAccessGrantDto>> Open(
        OpenSupportAccessRequest request, CancellationToken ct)
    {
        var result = await Mediator.Send(new OpenSupportAccessCommand(request.Hours), ct);
        return Ok(result);
    }

    [HttpDelete]
    public async Task<ActionResult<SupportAccessStatusDto>> Close(CancellationToken ct)
    {
        var result = await Mediator.Send(new CloseSupportAccessCommand(), ct);
        return Ok(result);
    }

    /// <summary>
    /// Hours goes to the command as given, with no range check at this layer.
    /// </summary>
    public sealed record OpenSupportAccessRequest(int Hours);
}
