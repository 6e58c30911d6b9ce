/*
 * Exposes role administration over HTTP under a versioned roles route, with every action building
 * a query or command, sending it through the Mediator member of BaseApiController and returning
 * the handler's result. The class-level Authorize needs an authenticated caller, and each action
 * then states which permission it needs. The role list, the permission, security-facility and
 * report-key catalogs and a single role's rights accept either Roles.Manage or Users.Manage. The
 * rights starts and template and every create, save, update and delete need Roles.Manage alone.
 */
using Asp.Versioning;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.Roles.Commands;
using BranoRel.Application.Features.Roles.Dtos;
using BranoRel.Application.Features.Roles.Queries;
using BranoRel.Application.Features.Roles.Rights;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/roles")]
[Authorize]
public class RolesController : BaseApiController
{
    /// <summary>
    /// Lists all roles and gives no paging or filter parameters, so the handler's full list is
    /// returned as 200.
    /// </summary>
    [HttpGet]
    [HasAnyPermission("Roles.Manage", "Users.Manage")]
    [ProducesResponseType(typeof(IReadOnlyList<RoleDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<IReadOnlyList<RoleDto>>> GetAll(CancellationToken ct)
    {
        var result = await Mediator.Send(new GetRolesQuery(), ct);
        return Ok(result);
    }

    [HttpGet("permissions")]
    [HasAnyPermission("Roles.Manage", "Users.Manage")]
    [ProducesResponseType(typeof(IReadOnlyList<PermissionDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<IReadOnlyList<PermissionDto>>> GetPermissionCatalog(CancellationToken ct)
    {
        var result = await Mediator.Send(new GetPermissionCatalogQuery(), ct);
        return Ok(result);
    }

    [HttpGet("security-facilities")]
    [HasAnyPermission("Roles.Manage", "Users.Manage")]
    [ProducesResponseType(typeof(SecurityFacilityMetadataDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<SecurityFacilityMetadataDto>> GetSecurityFacilities(CancellationToken ct)
    {
        var result = await Mediator.Send(new GetSecurityFacilitiesQuery(), ct);
        return Ok(result);
    }

    [HttpGet("report-keys")]
    [HasAnyPermission("Roles.Manage", "Users.Manage")]
    [ProducesResponseType(typeof(IReadOnlyList<ReportKeyDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<IReadOnlyList<ReportKeyDto>>> GetReportKeyCatalog(CancellationToken ct)
    {
        var result = await Mediator.Send(new GetReportKeyCatalogQuery(), ct);
        return Ok(result);
    }

    /// <summary>
    /// Rights starts and the rights template sit under Roles.Manage alone, unlike the other reads,
    /// because they only feed role editing.
    /// </summary>
    [HttpGet("rights/starts")]
    [HasPermission("Roles.Manage")]
    [ProducesResponseType(typeof(IReadOnlyList<RightsStartDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<IReadOnlyList<RightsStartDto>>> RightsStarts(CancellationToken ct)
    {
        var result = await Mediator.Send(new GetRightsStartsQuery(), ct);
        return Ok(result);
    }

    [HttpGet("rights/template")]
    [HasPermission("Roles.Manage")]
    [ProducesResponseType(typeof(RoleRightsDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<RoleRightsDto>> RightsTemplate([FromQuery] string from, CancellationToken ct)
    {
        // The from query value goes into the query as given, and this action does no check of its
        // own on a missing or empty value.
        var result = await Mediator.Send(new GetRoleRightsTemplateQuery(from), ct);
        return Ok(result);
    }

    [HttpGet("{roleId:guid}/rights")]
    [HasAnyPermission("Roles.Manage", "Users.Manage")]
    [ProducesResponseType(typeof(RoleRightsDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<RoleRightsDto>> Rights(Guid roleId, CancellationToken ct)
    {
        // The roleId route constraint only matches GUIDs, so a non-GUID segment matches no route
        // here instead of reaching the handler.
        var result = await Mediator.Send(new GetRoleRightsQuery(roleId), ct);
        return Ok(result);
    }

    [HttpPost("rights")]
    [HasPermission("Roles.Manage")]
    [ProducesResponseType(typeof(RoleRightsDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<RoleRightsDto>> CreateFromRights(SaveRoleRightsCommand command, CancellationToken ct)
    {
        // The command record is copied with RoleId set to null, so the handler gets a null RoleId
        // on this route whatever the body held. The PUT below sends the same command type carrying
        // the route id.
        var result = await Mediator.Send(command with { RoleId = null }, ct);
        return Ok(result);
    }

    [HttpPut("{roleId:guid}/rights")]
    [HasPermission("Roles.Manage")]
    [ProducesResponseType(typeof(RoleRightsDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<RoleRightsDto>> SaveRights(Guid roleId, SaveRoleRightsCommand command, CancellationToken ct)
    {
        // The route roleId replaces any RoleId in the body. For example, route A with body B is
        // sent as A, whereas Update rejects such a mismatch.
        var result = await Mediator.Send(command with { RoleId = roleId }, ct);
        return Ok(result);
    }

    [HttpPost]
    [HasPermission("Roles.Manage")]
    [ProducesResponseType(typeof(RoleDto), StatusCodes.Status201Created)]
    public async Task<ActionResult<RoleDto>> Create(CreateRoleCommand command, CancellationToken ct)
    {
        var result = await Mediator.Send(command, ct);
        // Answers 201 with the new role as the body and a Location pointing at the GetAll list
        // route for version 1.0.
        return CreatedAtAction(nameof(GetAll), new { version = "1.0" }, result);
    }

    [HttpPut("{roleId:guid}")]
    [HasPermission("Roles.Manage")]
    [ProducesResponseType(typeof(RoleDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<RoleDto>> Update(Guid roleId, UpdateRoleCommand command, CancellationToken ct)
    {
        // A route id that differs from the body's RoleId gives 400 before any command is sent, so
        // the handler never sees a mismatched pair.
        if (roleId != command.RoleId)
        {
            return BadRequest("Route roleId does not match request body.");
        }

        var result = await Mediator.Send(command, ct);
        return Ok(result);
    }

    [HttpDelete("{roleId:guid}")]
    [HasPermission("Roles.Manage")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public async Task<IActionResult> Delete(Guid roleId, CancellationToken ct)
    {
        // Returns 204 with an empty body once the delete command completes, and nothing from the
        // handler is passed back.
        await Mediator.Send(new DeleteRoleCommand(roleId), ct);
        return NoContent();
    }
}
