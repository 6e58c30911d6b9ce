/*
 * Exposes company-scoped HTTP endpoints for load sheets, where the companyId in the URL is passed
 * into every request sent to Mediator. Each action turns values from the route, the query string
 * and the body into a query or command record and sends it through Mediator. The handler's result
 * comes back as 200, except delete, which returns 204. Reads and preview need Vouchers.View, while
 * create, update, status change and delete need Vouchers.Alter. The controller checks nothing
 * itself and only fills defaults for the candidates listing.
 */
using Asp.Versioning;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.LoadSheets;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

/// <summary>
/// Load sheets: a route's delivery manifest of sales invoices and/or delivery notes.
/// </summary>
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/load-sheets")]
[Authorize]
public class LoadSheetsController : BaseApiController
{
    /// <summary>Load sheet history (filterable).</summary>
    [HttpGet]
    [HasPermission("Vouchers.View")]
    [ProducesResponseType(typeof(IReadOnlyList<LoadSheetSummaryDto>), 200)]
    public async Task<ActionResult<IReadOnlyList<LoadSheetSummaryDto>>> GetAll(
        Guid companyId,
        [FromQuery] DateOnly from,
        [FromQuery] DateOnly to,
        [FromQuery] string? status,
        [FromQuery] Guid? routeId,
        [FromQuery] string? search,
        CancellationToken ct)
    {
        // The dates are non-nullable and are passed through as bound. Status, routeId and search
        // are passed unchanged and are null when omitted, so their effect as filters is up to the
        // query.
        var result = await Mediator.Send(new GetLoadSheetsQuery(companyId, from, to, status, routeId, search), ct);
        return Ok(result);
    }

    /// <summary>A single load sheet.</summary>
    [HttpGet("{loadSheetId:guid}")]
    [HasPermission("Vouchers.View")]
    [ProducesResponseType(typeof(LoadSheetDto), 200)]
    public async Task<ActionResult<LoadSheetDto>> Get(Guid companyId, Guid loadSheetId, CancellationToken ct)
    {
        var result = await Mediator.Send(new GetLoadSheetQuery(companyId, loadSheetId), ct);
        return Ok(result);
    }

    /// <summary>
    /// List load sheet candidates. <c>kind</c> defaults to <c>orders</c> and
    /// <c>onlyPending</c> defaults to true.
    /// </summary>
    [HttpGet("candidates")]
    [HasPermission("Vouchers.View")]
    [ProducesResponseType(typeof(IReadOnlyList<LoadSheetCandidateDto>), 200)]
    public async Task<ActionResult<IReadOnlyList<LoadSheetCandidateDto>>> Candidates(
        Guid companyId,
        [FromQuery] DateOnly from,
        [FromQuery] DateOnly to,
        [FromQuery] string? kind,
        [FromQuery] Guid? routeId,
        [FromQuery] bool noRoute,
        [FromQuery] bool? onlyPending,
        [FromQuery] string? search,
        [FromQuery] Guid? excludeLoadSheetId,
        CancellationToken ct)
    {
        // Defaults are applied here, before the query is built. A missing kind becomes "orders"
        // and a missing onlyPending becomes true, so only an explicit onlyPending=false widens the
        // list. noRoute is a plain bool and is false when omitted. The record's order differs from
        // the action's parameters: search goes before onlyPending.
        var result = await Mediator.Send(new GetLoadSheetCandidatesQuery(
            companyId,
            kind ?? "orders",
            from,
            to,
            routeId,
            noRoute,
            search,
            onlyPending ?? true,
            excludeLoadSheetId), ct);
        return Ok(result);
    }

    /// <summary>
    /// Preview a load sheet without saving.
    /// </summary>
    [HttpPost("preview")]
    [HasPermission("Vouchers.View")]
    [ProducesResponseType(typeof(LoadSheetDto), 200)]
    public async Task<ActionResult<LoadSheetDto>> Preview(Guid companyId, [FromBody] PreviewLoadSheetRequest request, CancellationToken ct)
    {
        // Preview is sent as a query under View permission, so users without Alter can still build
        // a preview. It returns the same LoadSheetDto shape as a saved sheet.
        var result = await Mediator.Send(new PreviewLoadSheetQuery(companyId, request), ct);
        return Ok(result);
    }

    /// <summary>Save a new load sheet.</summary>
    [HttpPost]
    [HasPermission("Vouchers.Alter")]
    [ProducesResponseType(typeof(LoadSheetDto), 200)]
    public async Task<ActionResult<LoadSheetDto>> Create(Guid companyId, [FromBody] SaveLoadSheetRequest request, CancellationToken ct)
    {
        // A null load sheet id marks a new sheet. Update sends this same command with the id from
        // the route, so both endpoints share one handler.
        var result = await Mediator.Send(new SaveLoadSheetCommand(companyId, null, request), ct);
        return Ok(result);
    }

    /// <summary>Resave an existing load sheet.</summary>
    [HttpPut("{loadSheetId:guid}")]
    [HasPermission("Vouchers.Alter")]
    [ProducesResponseType(typeof(LoadSheetDto), 200)]
    public async Task<ActionResult<LoadSheetDto>> Update(Guid companyId, Guid loadSheetId, [FromBody] SaveLoadSheetRequest request, CancellationToken ct)
    {
        var result = await Mediator.Send(new SaveLoadSheetCommand(companyId, loadSheetId, request), ct);
        return Ok(result);
    }

    /// <summary>
    /// Change a load sheet's status.
    /// </summary>
    [HttpPost("{loadSheetId:guid}/status")]
    [HasPermission("Vouchers.Alter")]
    [ProducesResponseType(typeof(LoadSheetSummaryDto), 200)]
    public async Task<ActionResult<LoadSheetSummaryDto>> ChangeStatus(Guid companyId, Guid loadSheetId, [FromBody] ChangeLoadSheetStatusRequest request, CancellationToken ct)
    {
        // Only request.Status is forwarded and any other body content is dropped. The reply is the
        // summary shape, not the full LoadSheetDto.
        var result = await Mediator.Send(new ChangeLoadSheetStatusCommand(companyId, loadSheetId, request.Status), ct);
        return Ok(result);
    }

    /// <summary>Delete a load sheet.</summary>
    [HttpDelete("{loadSheetId:guid}")]
    [HasPermission("Vouchers.Alter")]
    [ProducesResponseType(204)]
    public async Task<IActionResult> Delete(Guid companyId, Guid loadSheetId, CancellationToken ct)
    {
        // Any value the command produces is discarded, and success always answers 204 with no
        // body.
        await Mediator.Send(new DeleteLoadSheetCommand(companyId, loadSheetId), ct);
        return NoContent();
    }
}
