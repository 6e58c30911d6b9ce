/*
 * Exposes versioned, company-scoped HTTP endpoints for listing, creating, updating and deleting
 * the vehicles and drivers used in dispatch. Vehicles and drivers follow one pattern: a GET list
 * filtered by activeOnly (false when the query value is omitted), a POST and a PUT that share one
 * save command, and a DELETE that returns 204. Each action only binds route, query and body values
 * into a command or query, sends it through Mediator and wraps the awaited result; reads need
 * Vouchers.View and every write needs Vouchers.Alter.
 */
using Asp.Versioning;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.Dispatch;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

/// <summary>Dispatch reference data — vehicles and drivers.</summary>
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/dispatch")]
[Authorize]
public class DispatchController : BaseApiController
{
    /// <summary>List vehicles; activeOnly=true for active ones only.</summary>
    [HttpGet("vehicles")]
    [HasPermission("Vouchers.View")]
    [ProducesResponseType(typeof(IReadOnlyList<VehicleDto>), 200)]
    public async Task<ActionResult<IReadOnlyList<VehicleDto>>> GetVehicles(
        Guid companyId, [FromQuery] bool activeOnly, CancellationToken ct)
        => Ok(await Mediator.Send(new GetVehiclesQuery(companyId, activeOnly), ct));

    /// <summary>Create a vehicle.</summary>
    [HttpPost("vehicles")]
    [HasPermission("Vouchers.Alter")]
    [ProducesResponseType(typeof(VehicleDto), 200)]
    public async Task<ActionResult<VehicleDto>> CreateVehicle(
        Guid companyId, [FromBody] SaveVehicleRequest request, CancellationToken ct)
        => Ok(await Mediator.Send(new SaveVehicleCommand(companyId, null, request), ct));

    /// <summary>Update a vehicle.</summary>
    [HttpPut("vehicles/{vehicleId:guid}")]
    [HasPermission("Vouchers.Alter")]
    [ProducesResponseType(typeof(VehicleDto), 200)]
    public async Task<ActionResult<VehicleDto>> UpdateVehicle(
        Guid companyId, Guid vehicleId, [FromBody] SaveVehicleRequest request, CancellationToken ct)
        => Ok(await Mediator.Send(new SaveVehicleCommand(companyId, vehicleId, request), ct));

    /// <summary>Delete a vehicle — 204 No Content on success.</summary>
    [HttpDelete("vehicles/{vehicleId:guid}")]
    [HasPermission("Vouchers.Alter")]
    [ProducesResponseType(204)]
    public async Task<IActionResult> DeleteVehicle(Guid companyId, Guid vehicleId, CancellationToken ct)
    {
        // The route's vehicle id reaches the delete command unchanged; a non-GUID id is rejected
        // earlier by the :guid route constraint and never reaches this action.
        await Mediator.Send(new DeleteVehicleCommand(companyId, vehicleId), ct);
        // NoContent is produced only once the command has completed without throwing; any
        // exception from the handler propagates instead.
        return NoContent();
    }

    /// <summary>List drivers; activeOnly=true for active ones only.</summary>
    [HttpGet("drivers")]
    [HasPermission("Vouchers.View")]
    [ProducesResponseType(typeof(IReadOnlyList<DriverDto>), 200)]
    public async Task<ActionResult<IReadOnlyList<DriverDto>>> GetDrivers(
        Guid companyId, [FromQuery] bool activeOnly, CancellationToken ct)
        => Ok(await Mediator.Send(new GetDriversQuery(companyId, activeOnly), ct));

    /// <summary>Create a driver.</summary>
    [HttpPost("drivers")]
    [HasPermission("Vouchers.Alter")]
    [ProducesResponseType(typeof(DriverDto), 200)]
    public async Task<ActionResult<DriverDto>> CreateDriver(
        Guid companyId, [FromBody] SaveDriverRequest request, CancellationToken ct)
        => Ok(await Mediator.Send(new SaveDriverCommand(companyId, null, request), ct));

    /// <summary>Update a driver.</summary>
    [HttpPut("drivers/{driverId:guid}")]
    [HasPermission("Vouchers.Alter")]
    [ProducesResponseType(typeof(DriverDto), 200)]
    public async Task<ActionResult<DriverDto>> UpdateDriver(
        Guid companyId, Guid driverId, [FromBody] SaveDriverRequest request, CancellationToken ct)
        => Ok(await Mediator.Send(new SaveDriverCommand(companyId, driverId, request), ct));

    /// <summary>Delete a driver — 204 No Content on success.</summary>
    [HttpDelete("drivers/{driverId:guid}")]
    [HasPermission("Vouchers.Alter")]
    [ProducesResponseType(204)]
    public async Task<IActionResult> DeleteDriver(Guid companyId, Guid driverId, CancellationToken ct)
    {
        // Mirrors DeleteVehicle: companyId and driverId both come from the route, so the command
        // carries the company named in the URL alongside the driver id.
        await Mediator.Send(new DeleteDriverCommand(companyId, driverId), ct);
        // Returns an empty 204, matching the ProducesResponseType(204) declaration, once the
        // awaited command finishes.
        return NoContent();
    }
}
