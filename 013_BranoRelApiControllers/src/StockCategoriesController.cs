/*
 * Serves a company's stock categories. Reading actions are marked with Inventory.View and changes
 * with Inventory.Manage, and each action sends one mediator request. Create and Update bind their
 * command from the request body and first check that the ids inside it equal the route's,
 * answering 400 when they differ and never sending the command. Create answers 201 with a location
 * pointing at the list action.
 */
using Asp.Versioning;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.Inventory.Commands;
using BranoRel.Application.Features.Inventory.Queries;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

/// <summary>
/// Stock Categories per company: list, next code, create, update, delete.
/// </summary>
[Authorize]
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/stock-categories")]
public class StockCategoriesController : BaseApiController
{
    [HttpGet]
    [HasPermission("Inventory.View")]
    [ProducesResponseType(typeof(IReadOnlyCollection<BranoRel.Application.Features.Inventory.Dtos.StockCategoryDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<IReadOnlyCollection<BranoRel.Application.Features.Inventory.Dtos.StockCategoryDto>>> GetAll(
        Guid companyId, CancellationToken ct)
    {
        var result = await Mediator.Send(new GetStockCategoriesQuery(companyId), ct);
        return Ok(result);
    }

    [HttpGet("next-code")]
    [HasPermission("Inventory.View")]
    [ProducesResponseType(typeof(NextCodeDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<NextCodeDto>> NextCode(
        Guid companyId, CancellationToken ct)
    {
        // The query is sent with Category set to true. The code it returns is wrapped in
        // NextCodeDto before being returned.
        var code = await Mediator.Send(
            new GetNextMasterCodeQuery(companyId, Category: true), ct);
        return Ok(new NextCodeDto(code));
    }

    [HttpPost]
    [HasPermission("Inventory.Manage")]
    [ProducesResponseType(typeof(BranoRel.Application.Features.Inventory.Dtos.StockCategoryDto), StatusCodes.Status201Created)]
    public async Task<ActionResult<BranoRel.Application.Features.Inventory.Dtos.StockCategoryDto>> Create(
        Guid companyId, CreateStockCategoryCommand command, CancellationToken ct)
    {
        // The command carries its own CompanyId, so the route and the body could name different
        // companies. A mismatch ends here with 400 and the command is never sent.
        if (companyId != command.CompanyId)
            return BadRequest("Route companyId does not match request body.");

        var result = await Mediator.Send(command, ct);
        // The location points at GetAll for the same company. The version is fixed to 1.0 to fill
        // the route's version segment.
        return CreatedAtAction(nameof(GetAll), new { companyId, version = "1.0" }, result);
    }

    [HttpPut("{stockCategoryId:guid}")]
    [HasPermission("Inventory.Manage")]
    [ProducesResponseType(typeof(BranoRel.Application.Features.Inventory.Dtos.StockCategoryDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<BranoRel.Application.Features.Inventory.Dtos.StockCategoryDto>> Update(
        Guid companyId, Guid stockCategoryId, UpdateStockCategoryCommand command, CancellationToken ct)
    {
        // Both ids must agree. For example, a PUT to category A whose body names category B
        // returns 400 even when companyId matches.
        if (companyId != command.CompanyId || stockCategoryId != command.StockCategoryId)
            return BadRequest("Route parameters do not match request body.");

        var result = await Mediator.Send(command, ct);
        return Ok(result);
    }

    [HttpDelete("{stockCategoryId:guid}")]
    [HasPermission("Inventory.Manage")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public async Task<IActionResult> Delete(
        Guid companyId, Guid stockCategoryId, CancellationToken ct)
    {
        // Unlike Create and Update, no body is read here. The command is built from the two route
        // ids alone.
        await Mediator.Send(new DeleteStockCategoryCommand(companyId, stockCategoryId), ct);
        return NoContent();
    }
}
