/*
 * Exposes HTTP endpoints for one company's account groups, turning route and body data into a
 * request sent through the inherited Mediator and mapping the result to a status code. The list
 * read accepts any of three view permissions, while create, update and delete each require the
 * manage permission. Create and update reject bodies whose identifiers disagree with the route
 * before any command is sent.
 */
using Asp.Versioning;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.AccountGroups.Commands;
using BranoRel.Application.Features.AccountGroups.Dtos;
using BranoRel.Application.Features.AccountGroups.Queries;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

/// <summary>
/// Account-group hierarchy management — the configurable chart of accounts. Read paths accept any
/// of the account-group, ledger or voucher view permissions; writes require AccountGroups.Manage.
/// </summary>
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/account-groups")]
[Authorize]
public class AccountGroupsController : BaseApiController
{
    [HttpGet]
    [HasAnyPermission("AccountGroups.View", "Ledgers.View", "Vouchers.View")]
    [ProducesResponseType(typeof(IReadOnlyCollection<AccountGroupDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<IReadOnlyCollection<AccountGroupDto>>> GetAll(Guid companyId, CancellationToken ct)
    {
        var result = await Mediator.Send(new GetAccountGroupsQuery(companyId), ct);
        return Ok(result);
    }

    [HttpPost]
    [HasPermission("AccountGroups.Manage")]
    [ProducesResponseType(typeof(AccountGroupDto), StatusCodes.Status201Created)]
    public async Task<ActionResult<AccountGroupDto>> Create(
        Guid companyId, CreateAccountGroupCommand command, CancellationToken ct)
    {
        // The company appears in both the route and the command body, and a mismatch returns 400,
        // so the command only acts on the company named in the URL.
        if (companyId != command.CompanyId)
        {
            return BadRequest("Route companyId does not match request body.");
        }
        var created = await Mediator.Send(command, ct);
        // The 201 response's Location points at GetAll for the same company, because this
        // controller has no single-group read route. The version is passed explicitly to fill the
        // route's apiVersion segment.
        return CreatedAtAction(nameof(GetAll), new { companyId, version = "1.0" }, created);
    }

    [HttpPut("{accountGroupId:guid}")]
    [HasPermission("AccountGroups.Manage")]
    [ProducesResponseType(typeof(AccountGroupDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<AccountGroupDto>> Update(
        Guid companyId, Guid accountGroupId, UpdateAccountGroupCommand command, CancellationToken ct)
    {
        // Both IDs must match. For example, route group A with body group B returns 400 rather
        // than updating B.
        if (companyId != command.CompanyId || accountGroupId != command.AccountGroupId)
        {
            return BadRequest("Route parameters do not match request body.");
        }
        var updated = await Mediator.Send(command, ct);
        return Ok(updated);
    }

    [HttpDelete("{accountGroupId:guid}")]
    [HasPermission("AccountGroups.Manage")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public async Task<IActionResult> Delete(Guid companyId, Guid accountGroupId, CancellationToken ct)
    {
        // Delete takes both IDs from the route only and returns 204 with no body once the command
        // completes.
        await Mediator.Send(new DeleteAccountGroupCommand(companyId, accountGroupId), ct);
        return NoContent();
    }
}
