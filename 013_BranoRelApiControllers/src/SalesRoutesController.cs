/*
 * Exposes company-scoped HTTP endpoints for sales routes, the customer ledgers assigned to them,
 * and a route-wise summary report. Each action forwards values from the route, the query string
 * and the body to Mediator as a query or command. It returns the result with 200, or 204 for
 * delete. Creating and updating a route share SaveSalesRouteCommand, which tells them apart by a
 * null or supplied route id. Ledger reads need Ledgers.View and changes need Ledgers.Manage, while
 * the summary report needs Reports.View.
 */
using Asp.Versioning;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.LoadSheets;
using BranoRel.Application.Features.Routes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

/// <summary>
/// Sales routes and the customer ledgers assigned to them.
/// </summary>
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/sales-routes")]
[Authorize]
public class SalesRoutesController : BaseApiController
{
    /// <summary>List the company's routes.</summary>
    [HttpGet]
    [HasPermission("Ledgers.View")]
    [ProducesResponseType(typeof(IReadOnlyList<SalesRouteDto>), 200)]
    public async Task<ActionResult<IReadOnlyList<SalesRouteDto>>> GetAll(Guid companyId, [FromQuery] bool activeOnly, CancellationToken ct)
    {
        // activeOnly is a plain bool, so omitting it sends false to the query.
        var result = await Mediator.Send(new GetSalesRoutesQuery(companyId, activeOnly), ct);
        return Ok(result);
    }

    /// <summary>Create a route.</summary>
    [HttpPost]
    [HasPermission("Ledgers.Manage")]
    [ProducesResponseType(typeof(SalesRouteDto), 200)]
    public async Task<ActionResult<SalesRouteDto>> Create(Guid companyId, [FromBody] SaveSalesRouteRequest request, CancellationToken ct)
    {
        var result = await Mediator.Send(new SaveSalesRouteCommand(companyId, null, request), ct);
        return Ok(result);
    }

    /// <summary>Update a route's details.</summary>
    [HttpPut("{routeId:guid}")]
    [HasPermission("Ledgers.Manage")]
    [ProducesResponseType(typeof(SalesRouteDto), 200)]
    public async Task<ActionResult<SalesRouteDto>> Update(Guid companyId, Guid routeId, [FromBody] SaveSalesRouteRequest request, CancellationToken ct)
    {
        // The command is the same one Create sends, but the route id comes from the URL instead of
        // null.
        var result = await Mediator.Send(new SaveSalesRouteCommand(companyId, routeId, request), ct);
        return Ok(result);
    }

    /// <summary>Delete a route.</summary>
    [HttpDelete("{routeId:guid}")]
    [HasPermission("Ledgers.Manage")]
    [ProducesResponseType(204)]
    public async Task<IActionResult> Delete(Guid companyId, Guid routeId, CancellationToken ct)
    {
        // Success always answers 204, and nothing from the command is returned.
        await Mediator.Send(new DeleteSalesRouteCommand(companyId, routeId), ct);
        return NoContent();
    }

    /// <summary>
    /// List customer ledgers for route management, optionally filtered by
    /// <paramref name="routeId"/> or restricted to <paramref name="unassigned"/> ones.
    /// </summary>
    [HttpGet("customers")]
    [HasPermission("Ledgers.View")]
    [ProducesResponseType(typeof(IReadOnlyList<RouteCustomerDto>), 200)]
    public async Task<ActionResult<IReadOnlyList<RouteCustomerDto>>> GetCustomers(
        Guid companyId,
        [FromQuery] Guid? routeId,
        [FromQuery] bool unassigned,
        [FromQuery] bool includeInactive,
        [FromQuery] string? search,
        CancellationToken ct)
    {
        // The flag is inverted on the way through. includeInactive=false, which is also what an
        // omitted value gives, sends true as the query's fourth argument. As a result, inactive
        // ledgers are left out unless the caller asks for them. routeId and unassigned are
        // forwarded independently, and nothing here stops a caller from setting both.
        var result = await Mediator.Send(new GetRouteCustomersQuery(companyId, routeId, unassigned, !includeInactive, search), ct);
        return Ok(result);
    }

    /// <summary>
    /// Assign or clear the delivery route of a set of ledgers.
    /// </summary>
    [HttpPut("customers")]
    [HasPermission("Ledgers.Manage")]
    [ProducesResponseType(typeof(AssignRouteCustomersResultDto), 200)]
    public async Task<ActionResult<AssignRouteCustomersResultDto>> AssignCustomers(
        Guid companyId, [FromBody] AssignRouteCustomersRequest request, CancellationToken ct)
    {
        // The request body is forwarded whole. Whether each ledger is assigned to a route or
        // cleared depends on its contents, not on anything decided in this action.
        var result = await Mediator.Send(new AssignRouteCustomersCommand(companyId, request), ct);
        return Ok(result);
    }

    /// <summary>Route-wise summary report for a date range.</summary>
    [HttpGet("summary")]
    [HasPermission("Reports.View")]
    [ProducesResponseType(typeof(IReadOnlyList<RouteSummaryRowDto>), 200)]
    public async Task<ActionResult<IReadOnlyList<RouteSummaryRowDto>>> Summary(
        Guid companyId, [FromQuery] DateOnly from, [FromQuery] DateOnly to, CancellationToken ct)
    {
        // from and to are passed straight through, and their order is not compared here.
        var result = await Mediator.Send(new GetRouteSummaryQuery(companyId, from, to), ct);
        return Ok(result);
    }
}
