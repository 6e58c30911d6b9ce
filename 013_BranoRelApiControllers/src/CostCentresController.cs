/*
 * Exposes the cost centres of one company, forwarding each action to the inherited Mediator as a
 * query or command and translating the reply into a status code. The route constraints require
 * guid ids, so a segment that is not a guid matches no action here. Create and Update reject a
 * body whose ids disagree with the route before any command is sent.
 */
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.CostCentres.Commands;
using BranoRel.Application.Features.CostCentres.Dtos;
using BranoRel.Application.Features.CostCentres.Queries;
using Asp.Versioning;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

[ApiVersion("1.0")]
[Authorize]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/cost-centres")]
public class CostCentresController : BaseApiController
{
    [HttpGet]
    [HasPermission("CostCentres.View")]
    [ProducesResponseType(typeof(IReadOnlyCollection<CostCentreDto>), 200)]
    public async Task<ActionResult<IReadOnlyCollection<CostCentreDto>>> GetAll(Guid companyId, CancellationToken ct)
    {
        var result = await Mediator.Send(new GetCostCentresQuery(companyId), ct);
        return Ok(result);
    }

    [HttpPost]
    [HasPermission("CostCentres.Manage")]
    [ProducesResponseType(typeof(CostCentreDto), 201)]
    public async Task<ActionResult<CostCentreDto>> Create(
        Guid companyId,
        CreateCostCentreCommand command,
        CancellationToken ct)
    {
        if (companyId != command.CompanyId)
            return BadRequest("Route companyId does not match request body.");

        var result = await Mediator.Send(command, ct);
        // The 201 response names GetAll as its location target and passes the company id and the
        // fixed version, so the generated URL fills both route placeholders.
        return CreatedAtAction(nameof(GetAll), new { companyId, version = "1.0" }, result);
    }

    [HttpPut("{costCentreId:guid}")]
    [HasPermission("CostCentres.Manage")]
    [ProducesResponseType(typeof(CostCentreDto), 200)]
    public async Task<ActionResult<CostCentreDto>> Update(
        Guid companyId,
        Guid costCentreId,
        UpdateCostCentreCommand command,
        CancellationToken ct)
    {
        // Checking the centre id as well as the company id stops a body aimed at one centre from
        // being applied through another centre's URL.
        if (companyId != command.CompanyId || costCentreId != command.CostCentreId)
            return BadRequest("Route parameters do not match request body.");

        var result = await Mediator.Send(command, ct);
        return Ok(result);
    }

    [HttpDelete("{costCentreId:guid}")]
    [HasPermission("CostCentres.Manage")]
    [ProducesResponseType(204)]
    public async Task<IActionResult> Delete(Guid companyId, Guid costCentreId, CancellationToken ct)
    {
        // Built from route values alone, so the company and centre pair in the URL identifies the
        // centre to remove.
        await Mediator.Send(new DeleteCostCentreCommand(companyId, costCentreId), ct);
        return NoContent();
    }
}
