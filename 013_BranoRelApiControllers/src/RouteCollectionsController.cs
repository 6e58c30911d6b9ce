/*
 * Exposes a company's route collections over HTTP, with the companyId route segment passed into
 * every query and command so each handler works within that company. Viewing the collection sheet,
 * the cash ledgers, the list and a single collection needs Vouchers.View. Creating and notifying
 * need Vouchers.Create, hand-over needs Vouchers.Approve and cancelling needs Vouchers.Delete.
 * Each action sends one message through Mediator and returns its result as 200.
 */
using Asp.Versioning;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.RouteCollections;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/route-collections")]
[Authorize]
public class RouteCollectionsController : BaseApiController
{
    [HttpGet("sheet")]
    [HasPermission("Vouchers.View")]
    [ProducesResponseType(typeof(RouteCollectionSheetDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<RouteCollectionSheetDto>> Sheet(Guid companyId, [FromQuery] Guid? routeId, [FromQuery] Guid? loadSheetId, [FromQuery] DateOnly? date, [FromQuery] bool includeSettled, [FromQuery] Guid? ledgerId, CancellationToken ct)
    {
        // routeId, loadSheetId, date and ledgerId are null when left out of the query string.
        // includeSettled is a non-nullable bool, so leaving it out binds false.
        var result = await Mediator.Send(new GetRouteCollectionSheetQuery(companyId, routeId, loadSheetId, date, includeSettled, ledgerId), ct);
        return Ok(result);
    }

    [HttpGet("cash-ledgers")]
    [HasPermission("Vouchers.View")]
    [ProducesResponseType(typeof(IReadOnlyList<CashLedgerOptionDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<IReadOnlyList<CashLedgerOptionDto>>> CashLedgers(Guid companyId, CancellationToken ct)
    {
        var result = await Mediator.Send(new GetRouteCollectionCashLedgersQuery(companyId), ct);
        return Ok(result);
    }

    [HttpGet]
    [HasPermission("Vouchers.View")]
    [ProducesResponseType(typeof(IReadOnlyList<RouteCollectionSummaryDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<IReadOnlyList<RouteCollectionSummaryDto>>> List(Guid companyId, [FromQuery] DateOnly from, [FromQuery] DateOnly to, [FromQuery] Guid? routeId, [FromQuery] string? status, CancellationToken ct)
    {
        // from and to are non-nullable dates, while routeId and status are optional. status goes
        // on as a raw string, and this action does not check it against any set of values.
        var result = await Mediator.Send(new GetRouteCollectionsQuery(companyId, from, to, routeId, status), ct);
        return Ok(result);
    }

    [HttpGet("{id:guid}")]
    [HasPermission("Vouchers.View")]
    [ProducesResponseType(typeof(RouteCollectionDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<RouteCollectionDto>> Get(Guid companyId, Guid id, CancellationToken ct)
    {
        var result = await Mediator.Send(new GetRouteCollectionQuery(companyId, id), ct);
        return Ok(result);
    }

    [HttpPost]
    [HasPermission("Vouchers.Create")]
    [ProducesResponseType(typeof(RouteCollectionDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<RouteCollectionDto>> Create(Guid companyId, [FromBody] CreateRouteCollectionRequest request, CancellationToken ct)
    {
        // Create answers 200 with the new collection rather than 201, so clients get no Location
        // header for it.
        var result = await Mediator.Send(new CreateRouteCollectionCommand(companyId, request), ct);
        return Ok(result);
    }

    [HttpPost("{id:guid}/hand-over")]
    [HasPermission("Vouchers.Approve")]
    [ProducesResponseType(typeof(RouteCollectionDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<RouteCollectionDto>> HandOver(Guid companyId, Guid id, [FromBody] HandOverRouteCollectionRequest request, CancellationToken ct)
    {
        // Hand-over needs Vouchers.Approve, a stronger right than the Vouchers.Create that made
        // the collection.
        var result = await Mediator.Send(new HandOverRouteCollectionCommand(companyId, id, request), ct);
        return Ok(result);
    }

    [HttpPost("{id:guid}/cancel")]
    [HasPermission("Vouchers.Delete")]
    [ProducesResponseType(typeof(RouteCollectionDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<RouteCollectionDto>> Cancel(Guid companyId, Guid id, [FromBody] CancelRouteCollectionRequest request, CancellationToken ct)
    {
        // Only request.Reason is passed to the command, whereas the other write actions send the
        // whole request object.
        var result = await Mediator.Send(new CancelRouteCollectionCommand(companyId, id, request.Reason), ct);
        return Ok(result);
    }

    [HttpPost("{id:guid}/notify")]
    [HasPermission("Vouchers.Create")]
    [ProducesResponseType(typeof(IReadOnlyList<RouteCollectionNotifyResultDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<IReadOnlyList<RouteCollectionNotifyResultDto>>> Notify(Guid companyId, Guid id, [FromBody] NotifyRouteCollectionRequest request, CancellationToken ct)
    {
        // Returns a list of notify results rather than the collection itself.
        var result = await Mediator.Send(new NotifyRouteCollectionCommand(companyId, id, request), ct);
        return Ok(result);
    }
}
