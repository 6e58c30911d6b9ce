using Asp.Versioning;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.BranchSync.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

/// <summary>
/// Gestión de logins que se distribuyen a las sucursales (por usuario, por
/// sucursal), y el paquete que cada sucursal consume al sincronizar.
/// </summary>
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}")]
[Authorize]
public class BranchLoginsController : BaseApiController
{
    /// <summary>Consulta: logins de sucursal de todos los usuarios de la empresa. Sin query (Users.Manage).</summary>
    [HasPermission("Users.Manage")]
    [HttpGet("hq/branch-logins")]
    [ProducesResponseType(typeof(List<BranchLoginDto>), 200)]
    public async Task<ActionResult<List<BranchLoginDto>>> List(
        Guid companyId, CancellationToken ct)
    {
        // companyId comes only from the route, whose guid constraint means a malformed id never
        // reaches this action.
        var result = await Mediator.Send(new GetBranchLoginsQuery(companyId), ct);
        return Ok(result);
    }

    /// <summary>HQ: establecer los logins de un usuario. Reemplaza todos.</summary>
    [HasPermission("Users.Manage")]
    [HttpPut("hq/branch-logins/{userId:guid}")]
    [ProducesResponseType(typeof(List<BranchLoginDto>), 200)]
    public async Task<ActionResult<List<BranchLoginDto>>> Set(
        Guid companyId, Guid userId,
        [FromBody] List<BranchLoginInput> logins, CancellationToken ct)
    {
        // A missing or null body is passed on as an empty list, so the command never receives
        // null; under the replace-all rule this asks for the user to have no branch logins.
        var result = await Mediator.Send(
            new SetUserBranchLoginsCommand(companyId, userId, logins ?? new()), ct);
        return Ok(result);
    }

    /// <summary>Cliente: paquete con los logins habilitados para la sucursal indicada.</summary>
    [HasPermission("Branches.Sync")]
    [HttpGet("branches/{branchId:guid}/sync/users")]
    [ProducesResponseType(typeof(BranchUsersPayload), 200)]
    public async Task<ActionResult<BranchUsersPayload>> BranchUsers(
        Guid companyId, Guid branchId, CancellationToken ct)
    {
        // This route needs Branches.Sync rather than Users.Manage, so a caller allowed to sync can
        // read the branch package without being able to list or change assignments.
        var result = await Mediator.Send(new GetBranchUsersPackageQuery(companyId, branchId), ct);
        return Ok(result);
    }
}
