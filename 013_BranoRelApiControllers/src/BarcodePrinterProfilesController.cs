/*
 * Serves the same five operations as the label profile controller, but for barcode printer
 * profiles under their own route. Route values and body fields are copied into Printing commands
 * or a query and sent through the shared Mediator, and the handler's result is returned unchanged.
 * The controller itself does no checks beyond the route constraints and the permission attributes.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Asp.Versioning;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.Printing.Commands;
using BranoRel.Application.Features.Printing.Dtos;
using BranoRel.Application.Features.Printing.Queries;

namespace BranoRel.Api.Controllers;

[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/barcode-printer-profiles")]
[Authorize]
public class BarcodePrinterProfilesController : BaseApiController
{
    [HttpGet]
    [HasPermission("BarcodePrinting.View")]
    [ProducesResponseType(typeof(IReadOnlyList<BarcodePrinterProfileDto>), 200)]
    public async Task<ActionResult<IReadOnlyList<BarcodePrinterProfileDto>>> GetAll(Guid companyId, CancellationToken ct)
    {
        var result = await Mediator.Send(new GetBarcodePrinterProfilesQuery(companyId), ct);
        return Ok(result);
    }

    [HttpPost]
    [HasPermission("BarcodePrinting.Manage")]
    [ProducesResponseType(typeof(BarcodePrinterProfileDto), 201)]
    public async Task<ActionResult<BarcodePrinterProfileDto>> Create(
        Guid companyId,
        CreateBarcodePrinterProfileRequest request,
        CancellationToken ct)
    {
        // ConfigJson is forwarded as a raw string; nothing here parses or checks it.
        var result = await Mediator.Send(new CreateBarcodePrinterProfileCommand(
            companyId, request.Name, request.ConfigJson), ct);
        // The 201 response names the list route for this company in Location, since no
        // single-profile GET exists; the body is the created profile DTO.
        return CreatedAtAction(nameof(GetAll), new { companyId, version = "1.0" }, result);
    }

    [HttpPut("{profileId:guid}")]
    [HasPermission("BarcodePrinting.Manage")]
    [ProducesResponseType(typeof(BarcodePrinterProfileDto), 200)]
    public async Task<ActionResult<BarcodePrinterProfileDto>> Update(
        Guid companyId,
        Guid profileId,
        UpdateBarcodePrinterProfileRequest request,
        CancellationToken ct)
    {
        var result = await Mediator.Send(new UpdateBarcodePrinterProfileCommand(
            companyId, profileId, request.Name, request.ConfigJson), ct);
        return Ok(result);
    }

    [HttpDelete("{profileId:guid}")]
    [HasPermission("BarcodePrinting.Manage")]
    [ProducesResponseType(204)]
    public async Task<IActionResult> Delete(Guid companyId, Guid profileId, CancellationToken ct)
    {
        // Whatever the command returns is ignored; once Send completes without throwing, the
        // response is 204.
        await Mediator.Send(new DeleteBarcodePrinterProfileCommand(companyId, profileId), ct);
        return NoContent();
    }

    [HttpPost("{profileId:guid}/set-default")]
    [HasPermission("BarcodePrinting.Manage")]
    [ProducesResponseType(204)]
    public async Task<IActionResult> SetDefault(
        Guid companyId,
        Guid profileId,
        SetDefaultBarcodePrinterProfileRequest request,
        CancellationToken ct)
    {
        // As in the label controller, profileId comes from the route and the flag from the body,
        // so a false IsDefault goes through the same command.
        await Mediator.Send(new SetDefaultBarcodePrinterProfileCommand(
            companyId, profileId, request.IsDefault), ct);
        return NoContent();
    }
}

/// <summary>
/// These are the body shapes for this controller; their names differ from the label records so both
/// sets can sit in the same namespace.
/// </summary>
public record CreateBarcodePrinterProfileRequest(string Name, string ConfigJson);
public record UpdateBarcodePrinterProfileRequest(string Name, string ConfigJson);
public record SetDefaultBarcodePrinterProfileRequest(bool IsDefault);
