/*
 * Serves company-scoped list, create, update and delete endpoints for stock item location records,
 * each delegating to a Mediator query or command and returning its result. Create and update
 * reject with 400 any body whose company or location id disagrees with the route, before anything
 * is sent. Delete builds its command from route values alone, so it needs no such check. Route
 * constraints require both ids to be GUIDs, so other values never reach these actions.
 */
using Asp.Versioning;
using BranoRel.Api.Controllers;
using BranoRel.Application.Common.Exceptions;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.Inventory.Commands;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Application.Features.Inventory.Queries;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

/// <summary>
/// StockItem master-level location links (multi-select source; invoice lines store copies).
/// </summary>
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/item-locations")]
[Authorize]
public sealed class ItemLocationsController : BaseApiController
{
    [HttpGet]
    [HasPermission("Inventory.View")]
    [ProducesResponseType(typeof(IReadOnlyList<StockItemLocationDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<IReadOnlyList<StockItemLocationDto>>> List(
        Guid companyId,
        CancellationToken ct)
    {
        var result = await Mediator.Send(new GetStockItemLocationsQuery(companyId), ct);
        return Ok(result);
    }

    [HttpPost]
    [HasPermission("Inventory.Manage")]
    [ProducesResponseType(typeof(StockItemLocationDto), StatusCodes.Status201Created)]
    [ProducesResponseType(StatusCodes.Status409Conflict)]
    public async Task<ActionResult<StockItemLocationDto>> Create(
        Guid companyId,
        CreateStockItemLocationCommand command,
        CancellationToken ct)
    {
        if (companyId != command.CompanyId)
        {
            return BadRequest("Route companyId does not match request body.");
        }

        var result = await Mediator.Send(command, ct);
        // The version is read back from the current route values, so the Location header repeats
        // whatever API version the caller used rather than a fixed one. It targets List because no
        // single-location GET is defined here.
        return CreatedAtAction(nameof(List), new { version = RouteData.Values["version"], companyId }, result);
    }

    [HttpPut("{itemLocationId:guid}")]
    [HasPermission("Inventory.Manage")]
    [ProducesResponseType(typeof(StockItemLocationDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    [ProducesResponseType(StatusCodes.Status409Conflict)]
    public async Task<ActionResult<StockItemLocationDto>> Update(
        Guid companyId,
        Guid itemLocationId,
        UpdateStockItemLocationCommand command,
        CancellationToken ct)
    {
        // Both comparisons must pass. For example, a matching companyId with a different
        // itemLocationId in the body still gets 400.
        if (companyId != command.CompanyId || itemLocationId != command.ItemLocationId)
        {
            return BadRequest("Route parameters do not match request body.");
        }

        var result = await Mediator.Send(command, ct);
        return Ok(result);
    }

    [HttpDelete("{itemLocationId:guid}")]
    [HasPermission("Inventory.Manage")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    [ProducesResponseType(StatusCodes.Status409Conflict)]
    public async Task<IActionResult> Delete(
        Guid companyId,
        Guid itemLocationId,
        CancellationToken ct)
    {
        // No body is read. 204 with no content is returned only once the send completes without
        // throwing.
        await Mediator.Send(new DeleteStockItemLocationCommand(companyId, itemLocationId), ct);
        return NoContent();
    }
}
