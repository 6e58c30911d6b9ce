/*
 * Exposes versioned, company-scoped HTTP endpoints to list inter-branch transfers, create one, and
 * apply a workflow action to an existing one. Each action packs route, query and body values into
 * a query or command, sends it through Mediator and returns the result unchanged. The create and
 * action endpoints first read the caller's user id from the injected current-user service and pass
 * it into the command.
 */
using Asp.Versioning;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.InterBranchTransfers.Commands;
using BranoRel.Application.Features.InterBranchTransfers.Dtos;
using BranoRel.Application.Features.InterBranchTransfers.Queries;
using BranoRel.Domain.Enums;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/transfers")]
[Authorize]
public class InterBranchTransfersController : BaseApiController
{
    private readonly ICurrentUserService _currentUser;

    public InterBranchTransfersController(ICurrentUserService currentUser)
    {
        _currentUser = currentUser;
    }

    [HttpGet]
    [HasPermission("InterBranchTransfers.View")]
    [ProducesResponseType(typeof(List<InterBranchTransferDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<List<InterBranchTransferDto>>> GetTransfers(
        Guid companyId, 
        [FromQuery] Guid? branchId,
        [FromQuery] InterBranchTransferStatus? status,
        CancellationToken ct)
    {
        // The branchId and status query parameters are optional and are passed through as null
        // when omitted.
        var result = await Mediator.Send(new GetInterBranchTransfersQuery(companyId, branchId, status), ct);
        return Ok(result);
    }

    [HttpPost]
    [HasPermission("InterBranchTransfers.Manage")]
    [ProducesResponseType(typeof(InterBranchTransferDto), StatusCodes.Status201Created)]
    public async Task<ActionResult<InterBranchTransferDto>> CreateTransfer(Guid companyId, [FromBody] CreateTransferRequest request, CancellationToken ct)
    {
        // When the current user has no id, this throws before any command is built, so Mediator is
        // never called.
        var userId = _currentUser.UserId ?? throw new UnauthorizedAccessException();
        var command = new CreateInterBranchTransferCommand(
            companyId,
            request.SourceBranchId,
            request.DestinationBranchId,
            userId,
            request.Items,
            request.Notes
        );

        var result = await Mediator.Send(command, ct);
        // The Location header points at the transfer list for this company under version 1.0, not
        // at the newly created transfer.
        return CreatedAtAction(nameof(GetTransfers), new { companyId, version = "1.0" }, result);
    }

    [HttpPost("{transferId:guid}/action")]
    [HasPermission("InterBranchTransfers.Manage")]
    [ProducesResponseType(typeof(bool), StatusCodes.Status200OK)]
    public async Task<ActionResult<bool>> UpdateWorkflow(Guid companyId, Guid transferId, [FromBody] TransferActionRequest request, CancellationToken ct)
    {
        // The same user-id guard applies here, and the id is passed as the acting user.
        var userId = _currentUser.UserId ?? throw new UnauthorizedAccessException();
        var command = new UpdateTransferWorkflowCommand(
            companyId, 
            transferId, 
            request.Action, 
            userId, 
            request.VoucherId,
            request.Notes,
            request.VoucherNumber
        );

        var result = await Mediator.Send(command, ct);
        return Ok(result);
    }
}

public record CreateTransferRequest(
    Guid SourceBranchId,
    Guid DestinationBranchId,
    List<TransferItemInput> Items,
    string? Notes = null
);

/// <summary>
/// This controller never checks Action; the string and optional voucher fields are forwarded as
/// given.
/// </summary>
public record TransferActionRequest(
    string Action,
    Guid? VoucherId = null,
    string? Notes = null,
    string? VoucherNumber = null
);
