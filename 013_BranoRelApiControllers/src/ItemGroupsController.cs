/*
 * Exposes company-scoped endpoints for stock item groups: list, create, update and delete, plus a
 * next-code lookup. The versioned route's companyId segment must parse as a GUID. No action does
 * data work itself; each builds or forwards a query or command to Mediator and wraps the result in
 * an HTTP response. Writes that carry a body first check that the body's ids equal the route's
 * ids, and answer 400 without sending anything when they differ.
 */
using Asp.Versioning;
using BranoRel.Api.Controllers;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.Inventory.Commands;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Application.Features.Inventory.Queries;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/item-groups")]
[Authorize]
public class ItemGroupsController : BaseApiController
{
    [HttpGet]
    [HasPermission("Inventory.View")]
    [ProducesResponseType(typeof(IReadOnlyCollection<StockItemGroupDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<IReadOnlyCollection<StockItemGroupDto>>> GetAll(
        Guid companyId,
        CancellationToken ct)
    {
        // Returns 200 with whatever collection the handler gives back, so an empty collection is
        // still a 200 response.
        var result = await Mediator.Send(new GetStockItemGroupsQuery(companyId), ct);
        return Ok(result);
    }

    [HttpGet("next-code")]
    [HasPermission("Inventory.View")]
    [ProducesResponseType(typeof(NextCodeDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<NextCodeDto>> NextCode(Guid companyId, CancellationToken ct)
    {
        // The second argument is always passed as false from this endpoint. The returned code is
        // wrapped in NextCodeDto so the response body is a JSON object rather than a bare string.
        var code = await Mediator.Send(new GetNextMasterCodeQuery(companyId, false), ct);
        return Ok(new NextCodeDto(code));
    }

    [HttpPost]
    [HasPermission("Inventory.Manage")]
    [ProducesResponseType(typeof(StockItemGroupDto), StatusCodes.Status201Created)]
    public async Task<ActionResult<StockItemGroupDto>> Create(
        Guid companyId,
        CreateStockItemGroupCommand command,
        CancellationToken ct)
    {
        if (companyId != command.CompanyId)
        {
            return BadRequest("Route companyId does not match request body.");
        }

        var result = await Mediator.Send(command, ct);
        // The Location header points at the list route for the same company, with version fixed to
        // 1.0, because this controller defines no single-item GET.
        return CreatedAtAction(nameof(GetAll), new { companyId, version = "1.0" }, result);
    }

    [HttpPut("{itemGroupId:guid}")]
    [HasPermission("Inventory.Manage")]
    [ProducesResponseType(typeof(StockItemGroupDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<StockItemGroupDto>> Update(
        Guid companyId,
        Guid itemGroupId,
        UpdateStockItemGroupCommand command,
        CancellationToken ct)
    {
        if (companyId != command.CompanyId || itemGroupId != command.ItemGroupId)
        {
            return BadRequest("Route parameters do not match request body.");
        }

        var result = await Mediator.Send(command, ct);
        return Ok(result);
    }

    [HttpDelete("{itemGroupId:guid}")]
    [HasPermission("Inventory.Manage")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public async Task<IActionResult> Delete(Guid companyId, Guid itemGroupId, CancellationToken ct)
    {
        await Mediator.Send(new DeleteStockItemGroupCommand(companyId, itemGroupId), ct);
        return NoContent();
    }
}

public record NextCodeDto(string Code);
