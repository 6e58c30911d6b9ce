/*
 * CRUD endpoints for a company's GST tax rates, each delegating to the mediator. Reads need
 * Inventory.View and writes need Inventory.Manage. Create and Update share SaveGstTaxRateCommand,
 * which carries its own CompanyId and optional GstTaxRateId. The controller checks these against
 * the route before sending: a null id means create and an id matching the route means update.
 */
using Asp.Versioning;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.Inventory.GstRates;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/gst-rates")]
[Authorize]
public class GstTaxRatesController : BaseApiController
{
    [HttpGet]
    [HasPermission("Inventory.View")]
    [ProducesResponseType(typeof(List<GstTaxRateDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<List<GstTaxRateDto>>> GetAll(
        Guid companyId,
        [FromQuery] bool activeOnly,
        CancellationToken ct)
    {
        // activeOnly is a plain bool, so a request without that query parameter binds false.
        var rates = await Mediator.Send(new GetGstTaxRatesQuery(companyId, activeOnly), ct);
        return Ok(rates);
    }

    [HttpPost]
    [HasPermission("Inventory.Manage")]
    [ProducesResponseType(typeof(GstTaxRateDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<GstTaxRateDto>> Create(
        Guid companyId, SaveGstTaxRateCommand command, CancellationToken ct)
    {
        // Rejects a body for another company, or one that already carries an id and would act as
        // an update. For example, route company A with body CompanyId B returns 400.
        if (companyId != command.CompanyId || command.GstTaxRateId.HasValue)
        {
            return BadRequest("Route parameters do not match request body.");
        }

        var result = await Mediator.Send(command, ct);
        return Ok(result);
    }

    [HttpPut("{gstTaxRateId:guid}")]
    [HasPermission("Inventory.Manage")]
    [ProducesResponseType(typeof(GstTaxRateDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<GstTaxRateDto>> Update(
        Guid companyId, Guid gstTaxRateId, SaveGstTaxRateCommand command, CancellationToken ct)
    {
        // Both ids must match the route. A body with no GstTaxRateId compares null to the route
        // Guid, which is unequal, so it returns 400 instead of creating a new rate.
        if (companyId != command.CompanyId || command.GstTaxRateId != gstTaxRateId)
        {
            return BadRequest("Route parameters do not match request body.");
        }

        var result = await Mediator.Send(command, ct);
        return Ok(result);
    }

    [HttpDelete("{gstTaxRateId:guid}")]
    [HasPermission("Inventory.Manage")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public async Task<IActionResult> Delete(Guid companyId, Guid gstTaxRateId, CancellationToken ct)
    {
        // The rate to delete is identified only by route values, and 204 is returned once the
        // command completes.
        await Mediator.Send(new DeleteGstTaxRateCommand(companyId, gstTaxRateId), ct);
        return NoContent();
    }
}
