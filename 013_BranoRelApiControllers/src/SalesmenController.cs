/*
 * Manages a company's salesmen: listing them, optionally including inactive ones, and creating,
 * updating and deleting single records. Every action forwards a MediatR query or command. Create
 * and update first compare the ids in the route with those in the body and reply 400 on any
 * mismatch.
 */
using Asp.Versioning;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.Salesmen.Commands;
using BranoRel.Application.Features.Salesmen.Dtos;
using BranoRel.Application.Features.Salesmen.Queries;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/salesmen")]
[Authorize]
public class SalesmenController : BaseApiController
{
    [HttpGet]
    [HasPermission("Salesmen.View")]
    [ProducesResponseType(typeof(IReadOnlyCollection<SalesmanDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<IReadOnlyCollection<SalesmanDto>>> GetAll(
        Guid companyId,
        [FromQuery] bool includeInactive,
        CancellationToken ct)
    {
        // includeInactive is a plain bool, so leaving it out of the query string binds false.
        var result = await Mediator.Send(new GetSalesmenQuery(companyId, includeInactive), ct);
        return Ok(result);
    }

    [HttpPost]
    [HasPermission("Salesmen.Manage")]
    [ProducesResponseType(typeof(SalesmanDto), StatusCodes.Status201Created)]
    public async Task<ActionResult<SalesmanDto>> Create(
        Guid companyId,
        CreateSalesmanCommand command,
        CancellationToken ct)
    {
        if (companyId != command.CompanyId)
        {
            return BadRequest("Route companyId does not match request body.");
        }

        var result = await Mediator.Send(command, ct);
        // The 201 Location header points at the company's GetAll list URL, because this controller
        // has no single-salesman GET. version is supplied because the route template carries an
        // apiVersion segment.
        return CreatedAtAction(nameof(GetAll), new { companyId, version = "1.0" }, result);
    }

    [HttpPut("{salesmanId:guid}")]
    [HasPermission("Salesmen.Manage")]
    [ProducesResponseType(typeof(SalesmanDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<SalesmanDto>> Update(
        Guid companyId,
        Guid salesmanId,
        UpdateSalesmanCommand command,
        CancellationToken ct)
    {
        // Both ids must agree: a body SalesmanId that differs from the route id fails even when
        // the company matches.
        if (companyId != command.CompanyId || salesmanId != command.SalesmanId)
        {
            return BadRequest("Route parameters do not match request body.");
        }

        var result = await Mediator.Send(command, ct);
        return Ok(result);
    }

    [HttpDelete("{salesmanId:guid}")]
    [HasPermission("Salesmen.Manage")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public async Task<IActionResult> Delete(Guid companyId, Guid salesmanId, CancellationToken ct)
    {
        // Both ids come only from the route, and on success the response is 204 with no body.
        await Mediator.Send(new DeleteSalesmanCommand(companyId, salesmanId), ct);
        return NoContent();
    }
}
