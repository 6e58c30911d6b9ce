/*
 * Exposes HTTP endpoints to list, create, update, delete and mark as default the barcode label
 * profiles of one company. Each action copies route values and the JSON body into a MediatR query
 * or command, sends it through the Mediator inherited from BaseApiController, and returns the
 * handler's result as 200 or 201, or 204 with no body. Reads carry the View permission attribute
 * and changes carry Manage; the controller holds no state of its own.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Asp.Versioning;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.Printing.Commands;
using BranoRel.Application.Features.Printing.Dtos;
using BranoRel.Application.Features.Printing.Queries;

namespace BranoRel.Api.Controllers;

/// <summary>
/// The guid constraint means a companyId segment that is not a GUID matches no action here, so the
/// response is 404 rather than a binding error.
/// </summary>
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/barcode-label-profiles")]
[Authorize]
public class BarcodeLabelProfilesController : BaseApiController
{
    [HttpGet]
    [HasPermission("BarcodePrinting.View")]
    [ProducesResponseType(typeof(IReadOnlyList<BarcodeLabelProfileDto>), 200)]
    public async Task<ActionResult<IReadOnlyList<BarcodeLabelProfileDto>>> GetAll(Guid companyId, CancellationToken ct)
    {
        // Only companyId goes into the query; the handler decides which profiles are returned.
        var result = await Mediator.Send(new GetBarcodeLabelProfilesQuery(companyId), ct);
        return Ok(result);
    }

    [HttpPost]
    [HasPermission("BarcodePrinting.Manage")]
    [ProducesResponseType(typeof(BarcodeLabelProfileDto), 201)]
    public async Task<ActionResult<BarcodeLabelProfileDto>> Create(
        Guid companyId,
        CreateBarcodeLabelProfileRequest request,
        CancellationToken ct)
    {
        var result = await Mediator.Send(new CreateBarcodeLabelProfileCommand(
            companyId, request.Name, request.ConfigJson), ct);
        // There is no get-by-id action, so the Location header points at the company's list route;
        // version must be given explicitly to fill the {version} route segment.
        return CreatedAtAction(nameof(GetAll), new { companyId, version = "1.0" }, result);
    }

    [HttpPut("{profileId:guid}")]
    [HasPermission("BarcodePrinting.Manage")]
    [ProducesResponseType(typeof(BarcodeLabelProfileDto), 200)]
    public async Task<ActionResult<BarcodeLabelProfileDto>> Update(
        Guid companyId,
        Guid profileId,
        UpdateBarcodeLabelProfileRequest request,
        CancellationToken ct)
    {
        // profileId comes from the route, not the body, so the request record carries only Name
        // and ConfigJson.
        var result = await Mediator.Send(new UpdateBarcodeLabelProfileCommand(
            companyId, profileId, request.Name, request.ConfigJson), ct);
        return Ok(result);
    }

    [HttpDelete("{profileId:guid}")]
    [HasPermission("BarcodePrinting.Manage")]
    [ProducesResponseType(204)]
    public async Task<IActionResult> Delete(Guid companyId, Guid profileId, CancellationToken ct)
    {
        await Mediator.Send(new DeleteBarcodeLabelProfileCommand(companyId, profileId), ct);
        return NoContent();
    }

    [HttpPost("{profileId:guid}/set-default")]
    [HasPermission("BarcodePrinting.Manage")]
    [ProducesResponseType(204)]
    public async Task<IActionResult> SetDefault(
        Guid companyId,
        Guid profileId,
        SetDefaultBarcodeLabelProfileRequest request,
        CancellationToken ct)
    {
        // IsDefault travels in the body, so this one POST both sets and clears the flag.
        await Mediator.Send(new SetDefaultBarcodeLabelProfileCommand(
            companyId, profileId, request.IsDefault), ct);
        return NoContent();
    }
}

public record CreateBarcodeLabelProfileRequest(string Name, string ConfigJson);
public record UpdateBarcodeLabelProfileRequest(string Name, string ConfigJson);
public record SetDefaultBarcodeLabelProfileRequest(bool IsDefault);
