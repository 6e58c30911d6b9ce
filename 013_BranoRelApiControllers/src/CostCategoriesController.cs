/*
 * Exposes the cost categories of one company in the same shape as the other company-scoped
 * controllers. Each action builds or forwards a query or command to the inherited Mediator and
 * turns the reply into 200, 201 or 204. Reads and writes are gated by the CostCentres permission
 * names, which the cost centre controller also uses.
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
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/cost-categories")]
public class CostCategoriesController : BaseApiController
{
    [HttpGet]
    [HasPermission("CostCentres.View")]
    [ProducesResponseType(typeof(IReadOnlyCollection<CostCategoryDto>), 200)]
    public async Task<ActionResult<IReadOnlyCollection<CostCategoryDto>>> GetAll(Guid companyId, CancellationToken ct)
    {
        var result = await Mediator.Send(new GetCostCategoriesQuery(companyId), ct);
        return Ok(result);
    }

    [HttpPost]
    [HasPermission("CostCentres.Manage")]
    [ProducesResponseType(typeof(CostCategoryDto), 201)]
    public async Task<ActionResult<CostCategoryDto>> Create(
        Guid companyId,
        CreateCostCategoryCommand command,
        CancellationToken ct)
    {
        if (companyId != command.CompanyId)
            return BadRequest("Route companyId does not match request body.");

        var result = await Mediator.Send(command, ct);
        return CreatedAtAction(nameof(GetAll), new { companyId, version = "1.0" }, result);
    }

    [HttpPut("{costCategoryId:guid}")]
    [HasPermission("CostCentres.Manage")]
    [ProducesResponseType(typeof(CostCategoryDto), 200)]
    public async Task<ActionResult<CostCategoryDto>> Update(
        Guid companyId,
        Guid costCategoryId,
        UpdateCostCategoryCommand command,
        CancellationToken ct)
    {
        // Both route ids must match the body. For example, PUT .../cost-categories/X with a body
        // CostCategoryId of Y returns 400 even when the company ids agree.
        if (companyId != command.CompanyId || costCategoryId != command.CostCategoryId)
            return BadRequest("Route parameters do not match request body.");

        var result = await Mediator.Send(command, ct);
        return Ok(result);
    }

    [HttpDelete("{costCategoryId:guid}")]
    [HasPermission("CostCentres.Manage")]
    [ProducesResponseType(204)]
    public async Task<IActionResult> Delete(Guid companyId, Guid costCategoryId, CancellationToken ct)
    {
        // Delete takes no body, so the command is built only from route values, and 204 is
        // returned once the send completes.
        await Mediator.Send(new DeleteCostCategoryCommand(companyId, costCategoryId), ct);
        return NoContent();
    }
}
