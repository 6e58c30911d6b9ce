/*
 * Exposes versioned HTTP endpoints, scoped to one company by the route's companyId, for reading a
 * dealer map, setting or clearing a ledger's GPS pin, and managing dispatch locations. Each action
 * binds route, query and body values into a query or command object, sends it through Mediator and
 * wraps the awaited result in a 200 or 204 response. The controller keeps no state of its own, and
 * each action is gated by a permission attribute on top of [Authorize].
 */
using Asp.Versioning;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.DealerLocations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

/// <summary>Per-customer GPS — the dealer map and the pins.</summary>
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}")]
[Authorize]
public class DealerLocationsController : BaseApiController
{
    /// <summary>Every dealer with its GPS. Read-only.</summary>
    [HttpGet("dealer-map")]
    [HasPermission("Ledgers.View")]
    [ProducesResponseType(typeof(DealerMapDto), 200)]
    public async Task<ActionResult<DealerMapDto>> Map(Guid companyId,
        [FromQuery] Guid? routeId, [FromQuery] Guid? salesmanId,
        [FromQuery] string? search, [FromQuery] bool missing,
        [FromQuery] bool includeInactive, CancellationToken ct)
        => Ok(await Mediator.Send(
            new GetDealerMapQuery(companyId, routeId, salesmanId, search, missing, includeInactive), ct));

    /// <summary>Save a pin on a ledger.</summary>
    [HttpPut("ledgers/{ledgerId:guid}/gps")]
    [HasAnyPermission("Ledgers.Manage", "Vouchers.Create")]
    [ProducesResponseType(typeof(DealerLocationDto), 200)]
    public async Task<ActionResult<DealerLocationDto>> UpdateGps(
        Guid companyId, Guid ledgerId, [FromBody] UpdateDealerGpsRequest request, CancellationToken ct)
        => Ok(await Mediator.Send(new UpdateDealerGpsCommand(companyId, ledgerId, request), ct));

    /// <summary>Remove a pin — GPS off.</summary>
    [HttpDelete("ledgers/{ledgerId:guid}/gps")]
    [HasPermission("Ledgers.Manage")]
    [ProducesResponseType(204)]
    public async Task<IActionResult> ClearGps(Guid companyId, Guid ledgerId, CancellationToken ct)
    {
        // Clearing needs Ledgers.Manage alone, whereas UpdateGps also admits Vouchers.Create, so a
        // caller may be able to set a pin but not remove it.
        await Mediator.Send(new ClearDealerGpsCommand(companyId, ledgerId), ct);
        // The 204 is returned only after the command has been awaited without throwing; an
        // exception from the handler propagates instead of producing NoContent.
        return NoContent();
    }

    /// <summary>Dispatch locations.</summary>
    [HttpGet("dispatch-locations")]
    [HasPermission("Ledgers.View")]
    [ProducesResponseType(typeof(IReadOnlyList<DispatchLocationDto>), 200)]
    public async Task<ActionResult<IReadOnlyList<DispatchLocationDto>>> Locations(
        Guid companyId, [FromQuery] bool activeOnly, CancellationToken ct)
        => Ok(await Mediator.Send(new GetDispatchLocationsQuery(companyId, activeOnly), ct));

    /// <summary>
    /// Create and Update send the same SaveDispatchLocationCommand; here the location id is null,
    /// while Update passes the id from the route.
    /// </summary>
    [HttpPost("dispatch-locations")]
    [HasPermission("Ledgers.Manage")]
    [ProducesResponseType(typeof(DispatchLocationDto), 200)]
    public async Task<ActionResult<DispatchLocationDto>> Create(
        Guid companyId, [FromBody] SaveDispatchLocationRequest request, CancellationToken ct)
        => Ok(await Mediator.Send(new SaveDispatchLocationCommand(companyId, null, request), ct));

    /// <summary>
    /// A locationId segment that is not a GUID fails the :guid route constraint, so such a request
    /// never reaches this action.
    /// </summary>
    [HttpPut("dispatch-locations/{locationId:guid}")]
    [HasPermission("Ledgers.Manage")]
    [ProducesResponseType(typeof(DispatchLocationDto), 200)]
    public async Task<ActionResult<DispatchLocationDto>> Update(
        Guid companyId, Guid locationId, [FromBody] SaveDispatchLocationRequest request, CancellationToken ct)
        => Ok(await Mediator.Send(new SaveDispatchLocationCommand(companyId, locationId, request), ct));

    [HttpDelete("dispatch-locations/{locationId:guid}")]
    [HasPermission("Ledgers.Manage")]
    [ProducesResponseType(204)]
    public async Task<IActionResult> Delete(Guid companyId, Guid locationId, CancellationToken ct)
    {
        // Both companyId and locationId come from the route, so the command carries the company
        // named in the URL alongside the location id.
        await Mediator.Send(new DeleteDispatchLocationCommand(companyId, locationId), ct);
        return NoContent();
    }
}
