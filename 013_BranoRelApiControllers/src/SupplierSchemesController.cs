/*
 * Exposes company-scoped endpoints for supplier schemes, where each action binds route, query and
 * body values into one query or command object and sends it through Mediator. Reads declare
 * Inventory.View and writes declare Inventory.Manage, and the progress report also declares report
 * access. Create and Update return the saved DTO with 200, and Delete returns 204 with no body.
 */
using Asp.Versioning;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.SupplierSchemes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

/// <summary>
/// The GUID constraint on companyId makes a malformed id fail routing before any action runs; every
/// action then receives it as its companyId parameter.
/// </summary>
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/supplier-schemes")]
[Authorize]
[ApiVersion("1.0")]
public class SupplierSchemesController : BaseApiController
{
    /// <summary>List supplier tie-up schemes for a company.</summary>
    [HttpGet]
    [HasPermission("Inventory.View")]
    [ProducesResponseType(typeof(IReadOnlyList<SupplierSchemeDto>), 200)]
    public async Task<ActionResult<IReadOnlyList<SupplierSchemeDto>>> List(
        Guid companyId, CancellationToken ct)
    {
        var rows = await Mediator.Send(new ListSupplierSchemesQuery(companyId), ct);
        return Ok(rows);
    }

    /// <summary>Create a supplier tie-up scheme.</summary>
    [HttpPost]
    [HasPermission("Inventory.Manage")]
    [ProducesResponseType(typeof(SupplierSchemeDto), 200)]
    public async Task<ActionResult<SupplierSchemeDto>> Create(
        Guid companyId, [FromBody] SaveSupplierSchemeInput input, CancellationToken ct)
    {
        var dto = await Mediator.Send(new CreateSupplierSchemeCommand(companyId, input), ct);
        return Ok(dto);
    }

    /// <summary>Update an existing supplier tie-up scheme.</summary>
    [HttpPut("{id:guid}")]
    [HasPermission("Inventory.Manage")]
    [ProducesResponseType(typeof(SupplierSchemeDto), 200)]
    public async Task<ActionResult<SupplierSchemeDto>> Update(
        Guid companyId, Guid id, [FromBody] SaveSupplierSchemeInput input, CancellationToken ct)
    {
        // The route supplies both ids and the body supplies the new values; Create and Update bind
        // the same SaveSupplierSchemeInput type.
        var dto = await Mediator.Send(new UpdateSupplierSchemeCommand(companyId, id, input), ct);
        return Ok(dto);
    }

    /// <summary>Delete a supplier tie-up scheme.</summary>
    [HttpDelete("{id:guid}")]
    [HasPermission("Inventory.Manage")]
    [ProducesResponseType(204)]
    public async Task<IActionResult> Delete(Guid companyId, Guid id, CancellationToken ct)
    {
        // The command's result is discarded, and success is reported as 204 with no body.
        await Mediator.Send(new DeleteSupplierSchemeCommand(companyId, id), ct);
        return NoContent();
    }

    /// <summary>
    /// Supplier tie-up scheme progress, optionally as of <c>?asOfDate=yyyy-MM-dd</c>
    /// and including inactive schemes when <c>includeInactive=true</c>.
    /// </summary>
    [HttpGet("progress")]
    [HasPermission("Inventory.View")]
    [HasReportAccess("supplier-tieup-progress")]
    [ProducesResponseType(typeof(SupplierSchemesProgressDto), 200)]
    public async Task<ActionResult<SupplierSchemesProgressDto>> Progress(
        Guid companyId,
        [FromQuery] DateOnly? asOfDate,
        [FromQuery] bool includeInactive,
        CancellationToken ct)
    {
        // When the query string omits them, asOfDate stays null and includeInactive binds as
        // false, so a bare call sends (companyId, null, false).
        var report = await Mediator.Send(
            new GetSupplierSchemesProgressQuery(companyId, asOfDate, includeInactive), ct);
        return Ok(report);
    }
}
