/*
 * Serves company-scoped units over HTTP by turning each request into a query or command, sending
 * it through Mediator and wrapping the result in a status code. Listing needs the Inventory.View
 * permission, while create, update and delete need Inventory.Manage. Create and Update compare the
 * ids in the route with those in the body before dispatch, so a body cannot act on a company or
 * unit other than the one the URL names.
 */
using Asp.Versioning;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.Inventory.Commands;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Application.Features.Inventory.Queries;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

/// <summary>Unit master CRUD — Units are always company–scoped (api/v1/companies/{companyId}/units).</summary>
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/units")]
[Authorize]
public class UnitsController : BaseApiController
{
    [HttpGet]
    [HasPermission("Inventory.View")]
    [ProducesResponseType(typeof(IReadOnlyCollection<UnitDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<IReadOnlyCollection<UnitDto>>> GetAll(Guid companyId, CancellationToken ct)
    {
        var units = await Mediator.Send(new GetUnitsQuery(companyId), ct);
        return Ok(units);
    }

    [HttpPost]
    [HasPermission("Inventory.Manage")]
    [ProducesResponseType(typeof(UnitDto), StatusCodes.Status201Created)]
    public async Task<ActionResult<UnitDto>> Create(Guid companyId, CreateUnitCommand command, CancellationToken ct)
    {
        // A route for company A with a body naming company B returns 400, and no command is sent.
        if (companyId != command.CompanyId) return BadRequest("Route companyId does not match request body.");
        var dto = await Mediator.Send(command, ct);
        // The Location header is built from the GetAll route with this companyId and version 1.0
        // filled in, and the new unit is the response body.
        return CreatedAtAction(nameof(GetAll), new { companyId, version = "1.0" }, dto);
    }

    [HttpPut("{unitId:guid}")]
    [HasPermission("Inventory.Manage")]
    [ProducesResponseType(typeof(UnitDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<UnitDto>> Update(
        Guid companyId, Guid unitId, UpdateUnitCommand command, CancellationToken ct)
    {
        // Both ids must match. A mismatch in either one returns 400 before the command reaches
        // Mediator.
        if (companyId != command.CompanyId || unitId != command.UnitId)
            return BadRequest("Route parameters do not match request body.");
        var dto = await Mediator.Send(command, ct);
        return Ok(dto);
    }

    [HttpDelete("{unitId:guid}")]
    [HasPermission("Inventory.Manage")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public async Task<IActionResult> Delete(Guid companyId, Guid unitId, CancellationToken ct)
    {
        // The command is built from the route ids alone, so this request has no body, and success
        // returns 204 with no content.
        await Mediator.Send(new DeleteUnitCommand(companyId, unitId), ct);
        return NoContent();
    }
}
