/*
 * Exposes payment-approval operations over HTTP under a versioned, company-scoped route. Each
 * action binds route, query and body values, wraps them in a query or command object, and passes
 * it to Mediator.Send with the request's cancellation token. The handler's result is returned
 * unchanged, with 200 for every action except the batch create, which returns 201. The controller
 * keeps no state of its own; Mediator comes from BaseApiController. The class-level [Authorize]
 * covers all actions, and each action also carries a HasPermission attribute naming the permission
 * it needs.
 */
using Asp.Versioning;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.PaymentApprovals.Commands;
using BranoRel.Application.Features.PaymentApprovals.Dtos;
using BranoRel.Application.Features.PaymentApprovals.Queries;
using BranoRel.Domain.Entities.Payments;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

// =============================================================================
// PaymentApprovalsController — API surface for Payment approvals. Per-request
// authorization via [HasPermission], MediatR dispatch, [ProducesResponseType]
// documents the success response of each action.
// =============================================================================
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/payment-approvals")]
[Authorize]
public class PaymentApprovalsController : BaseApiController
{
    /// <summary>
    /// Reading the setting needs only View, while changing it needs ManageSettings.
    /// </summary>
    [HttpGet("settings")]
    [HasPermission("PaymentApprovals.View")]
    [ProducesResponseType(typeof(PaymentApprovalSettingDto), 200)]
    public async Task<ActionResult<PaymentApprovalSettingDto>> GetSettings(Guid companyId, CancellationToken ct)
    {
        var result = await Mediator.Send(new GetPaymentApprovalSettingQuery(companyId), ct);
        return Ok(result);
    }

    [HttpPut("settings")]
    [HasPermission("PaymentApprovals.ManageSettings")]
    [ProducesResponseType(typeof(PaymentApprovalSettingDto), 200)]
    public async Task<ActionResult<PaymentApprovalSettingDto>> UpdateSettings(
        Guid companyId,
        UpdatePaymentApprovalSettingRequest request,
        CancellationToken ct)
    {
        // Only IsEnabled is taken from the body, and whatever the handler returns becomes the
        // response body.
        var result = await Mediator.Send(
            new UpdatePaymentApprovalSettingCommand(companyId, request.IsEnabled),
            ct);
        return Ok(result);
    }

    /// <summary>
    /// The workspace, creditor bills and batch create all share the Propose permission.
    /// </summary>
    [HttpGet("workspace")]
    [HasPermission("PaymentApprovals.Propose")]
    [ProducesResponseType(typeof(PaymentProposalWorkspaceDto), 200)]
    public async Task<ActionResult<PaymentProposalWorkspaceDto>> GetWorkspace(
        Guid companyId,
        [FromQuery] DateOnly? asOfDate,
        CancellationToken ct)
    {
        // asOfDate is optional, and when the query string omits it, null reaches the query object
        // unchanged.
        var result = await Mediator.Send(new GetPaymentProposalWorkspaceQuery(companyId, asOfDate), ct);
        return Ok(result);
    }

    [HttpGet("creditor-bills")]
    [HasPermission("PaymentApprovals.Propose")]
    [ProducesResponseType(typeof(LedgerOutstandingBillsDto), 200)]
    public async Task<ActionResult<LedgerOutstandingBillsDto>> GetCreditorBills(
        Guid companyId,
        [FromQuery] Guid ledgerId,
        [FromQuery] DateOnly? asOfDate,
        CancellationToken ct)
    {
        // ledgerId and asOfDate both come from the query string, not the route, and are forwarded
        // together with the route's companyId.
        var result = await Mediator.Send(
            new GetCreditorOutstandingBillsQuery(companyId, ledgerId, asOfDate), ct);
        return Ok(result);
    }

    /// <summary>
    /// Both reading and replacing the creditor account groups need ManageSettings, unlike the
    /// settings GET, which needs only View.
    /// </summary>
    [HttpGet("creditor-groups")]
    [HasPermission("PaymentApprovals.ManageSettings")]
    [ProducesResponseType(typeof(PaymentApprovalCreditorGroupsDto), 200)]
    public async Task<ActionResult<PaymentApprovalCreditorGroupsDto>> GetCreditorGroups(Guid companyId, CancellationToken ct)
    {
        var result = await Mediator.Send(new GetPaymentApprovalCreditorGroupsQuery(companyId), ct);
        return Ok(result);
    }

    [HttpPut("creditor-groups")]
    [HasPermission("PaymentApprovals.ManageSettings")]
    [ProducesResponseType(typeof(PaymentApprovalCreditorGroupsDto), 200)]
    public async Task<ActionResult<PaymentApprovalCreditorGroupsDto>> UpdateCreditorGroups(
        Guid companyId,
        UpdatePaymentApprovalCreditorGroupsRequest request,
        CancellationToken ct)
    {
        // The body's AccountGroupIds list is forwarded whole, with no filtering or de-duplication
        // here.
        var result = await Mediator.Send(
            new UpdatePaymentApprovalCreditorGroupsCommand(companyId, request.AccountGroupIds),
            ct);
        return Ok(result);
    }

    /// <summary>
    /// The route has no suffix, so this action answers GET on the collection root; a missing status
    /// or proposer filter arrives as null.
    /// </summary>
    [HttpGet]
    [HasPermission("PaymentApprovals.View")]
    [ProducesResponseType(typeof(IReadOnlyList<PaymentProposalDto>), 200)]
    public async Task<ActionResult<IReadOnlyList<PaymentProposalDto>>> GetProposals(
        Guid companyId,
        [FromQuery] PaymentProposalStatus? status,
        [FromQuery] Guid? proposedByUserId,
        CancellationToken ct)
    {
        var result = await Mediator.Send(
            new GetPaymentProposalsQuery(companyId, status, proposedByUserId), ct);
        return Ok(result);
    }

    /// <summary>
    /// The :guid constraint stops literal segments such as "settings" or "workspace" from matching
    /// this route, so those GETs reach their own actions.
    /// </summary>
    [HttpGet("{proposalId:guid}")]
    [HasPermission("PaymentApprovals.View")]
    [ProducesResponseType(typeof(PaymentProposalDto), 200)]
    public async Task<ActionResult<PaymentProposalDto>> GetProposal(
        Guid companyId, Guid proposalId, CancellationToken ct)
    {
        var result = await Mediator.Send(new GetPaymentProposalByIdQuery(companyId, proposalId), ct);
        return Ok(result);
    }

    // POST /batch — batch create.
    [HttpPost("batch")]
    [HasPermission("PaymentApprovals.Propose")]
    [ProducesResponseType(typeof(IReadOnlyList<PaymentProposalDto>), 201)]
    public async Task<ActionResult<IReadOnlyList<PaymentProposalDto>>> CreateProposalsBatch(
        Guid companyId,
        CreatePaymentProposalsBatchRequest request,
        CancellationToken ct)
    {
        // Each request line is copied into a PaymentProposalLineInput holding just the party
        // ledger and amount, and ToList materializes the list before the command is built. An
        // empty Lines collection produces an empty list that is still sent.
        var lines = request.Lines
            .Select(l => new PaymentProposalLineInput(l.PartyLedgerId, l.Amount))
            .ToList();
        var result = await Mediator.Send(
            new CreatePaymentProposalsBatchCommand(
                companyId, request.PayFromLedgerId, request.ProposedPaymentDate, request.Narration, lines),
            ct);
        // StatusCode(201, ...) sets no Location header, unlike CreatedAtAction.
        return StatusCode(201, result);
    }

    [HttpPost("{proposalId:guid}/approve")]
    [HasPermission("PaymentApprovals.Approve")]
    [ProducesResponseType(typeof(PaymentProposalDto), 200)]
    public async Task<ActionResult<PaymentProposalDto>> Approve(
        Guid companyId, Guid proposalId, ApprovePaymentProposalRequest request, CancellationToken ct)
    {
        // Approve and reject share the Approve permission, and the remarks are passed through as
        // given.
        var result = await Mediator.Send(
            new ApprovePaymentProposalCommand(companyId, proposalId, request.Remarks), ct);
        return Ok(result);
    }

    [HttpPost("{proposalId:guid}/reject")]
    [HasPermission("PaymentApprovals.Approve")]
    [ProducesResponseType(typeof(PaymentProposalDto), 200)]
    public async Task<ActionResult<PaymentProposalDto>> Reject(
        Guid companyId, Guid proposalId, RejectPaymentProposalRequest request, CancellationToken ct)
    {
        // The rejection reason from the body is forwarded without checks here.
        var result = await Mediator.Send(
            new RejectPaymentProposalCommand(companyId, proposalId, request.Reason), ct);
        return Ok(result);
    }

    [HttpPost("{proposalId:guid}/cancel")]
    [HasPermission("PaymentApprovals.Propose")]
    [ProducesResponseType(typeof(PaymentProposalDto), 200)]
    public async Task<ActionResult<PaymentProposalDto>> Cancel(
        Guid companyId, Guid proposalId, CancellationToken ct)
    {
        // Cancelling needs Propose rather than Approve, and no request body is read.
        var result = await Mediator.Send(
            new CancelPaymentProposalCommand(companyId, proposalId), ct);
        return Ok(result);
    }
}

/// <summary>
/// Body for PUT settings.
/// </summary>
public record UpdatePaymentApprovalSettingRequest(bool IsEnabled);

/// <summary>
/// Body for PUT creditor-groups, holding the account group ids.
/// </summary>
public record UpdatePaymentApprovalCreditorGroupsRequest(
    IReadOnlyList<Guid> AccountGroupIds);

/// <summary>
/// One batch line: the party ledger to pay and the proposed amount.
/// </summary>
public record CreatePaymentProposalBatchLineRequest(Guid PartyLedgerId, decimal Amount);
