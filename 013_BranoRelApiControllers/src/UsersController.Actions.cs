/*
 * Handles user administration over HTTP. Every action sits under the Users.Manage permission set
 * on the class, as well as Authorize. Each action builds or forwards a query or command to
 * Mediator and wraps the reply in a status code. Update rejects a body whose UserId differs from
 * the route before anything is sent. ResetPassword combines the route id with a new password taken
 * from the small request record at the end of the file. The duplicate endpoints take no input: one
 * lists duplicate groups, and the other sends a merge command and returns its result.
 */
using Asp.Versioning;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.Users;
using BranoRel.Application.Features.Users.Commands;
using BranoRel.Application.Features.Users.Dtos;
using BranoRel.Application.Features.Users.Queries;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

/// <summary>
/// Users & Access endpoints. User administration is a user-management action, so the whole
/// controller requires the Users.Manage permission.
/// </summary>
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/users")]
[Authorize]
[HasPermission("Users.Manage")]
public class UsersController : BaseApiController
{
    /// <summary>List all users.</summary>
    [HttpGet]
    [ProducesResponseType(typeof(IReadOnlyList<UserDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<IReadOnlyList<UserDto>>> GetAll(CancellationToken ct)
        => Ok(await Mediator.Send(new GetUsersQuery(), ct));

    /// <summary>Create a user.</summary>
    [HttpPost]
    [ProducesResponseType(typeof(UserDto), StatusCodes.Status201Created)]
    public async Task<ActionResult<UserDto>> Create(CreateUserCommand command, CancellationToken ct)
    {
        var dto = await Mediator.Send(command, ct);
        // The Location header points at the user list route with only the version filled in, and
        // the created user is the body.
        return CreatedAtAction(nameof(GetAll), new { version = "1.0" }, dto);
    }

    /// <summary>Update a user.</summary>
    [HttpPut("{userId:guid}")]
    [ProducesResponseType(typeof(UserDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<UserDto>> Update(Guid userId, UpdateUserCommand command, CancellationToken ct)
    {
        // For example, PUT to users/X with a body whose UserId is Y returns 400, and no update is
        // sent.
        if (userId != command.UserId) return BadRequest("Route userId does not match request body.");
        return Ok(await Mediator.Send(command, ct));
    }

    /// <summary>Detect duplicate user accounts.</summary>
    [HttpGet("duplicates")]
    [ProducesResponseType(typeof(IReadOnlyList<DuplicateUserGroupDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<IReadOnlyList<DuplicateUserGroupDto>>> Duplicates(CancellationToken ct)
        => Ok(await Mediator.Send(new GetDuplicateUsersQuery(), ct));

    /// <summary>Detect duplicate user accounts and merge them.</summary>
    [HttpPost("duplicates/merge")]
    [ProducesResponseType(typeof(MergeDuplicateUsersResultDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<MergeDuplicateUsersResultDto>> MergeDuplicates(CancellationToken ct)
        => Ok(await Mediator.Send(new MergeDuplicateUsersCommand(), ct));

    /// <summary>Reset a user's password by an authorized admin.</summary>
    [HttpPost("{userId:guid}/reset-password")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public async Task<IActionResult> ResetPassword(Guid userId, ResetPasswordRequest request, CancellationToken ct)
    {
        // The user is chosen by the route id. The body supplies only the new password, and success
        // returns 204 with no body.
        await Mediator.Send(new ResetUserPasswordCommand(userId, request.NewPassword), ct);
        return NoContent();
    }
}

/// <summary>
/// This is the body shape for reset-password. It carries the single NewPassword field that is
/// passed on to ResetUserPasswordCommand.
/// </summary>
public record ResetPasswordRequest(string NewPassword);
