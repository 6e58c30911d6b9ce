/*
 * Exposes sales order endpoints under api/sales/orders to authenticated callers. Each action turns
 * its route, query and body values into a MediatR query or command, then maps the handler's result
 * to an HTTP response. Only the open-orders listing reads the tenant context. The process, cancel
 * and credit-setting commands carry just the ids and body values they receive. A failed command
 * returns 400 with its whole result object, and a success returns 200 or 204.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.SalesOrders;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

/// <summary>
/// A null target voucher type id is passed to the command as is.
/// </summary>
public record ProcessSalesOrderRequest(Guid? TargetVoucherTypeId);
public record UpdatePartyOrderSettingRequest(bool StrictCreditLimitEnforcement);

[ApiController]
[Route("api/sales/orders")]
[Authorize]
public class SalesOrdersController : ControllerBase
{
    private readonly IMediator _mediator;
    private readonly ICurrentTenantContext _tenantContext;

    public SalesOrdersController(IMediator mediator, ICurrentTenantContext tenantContext)
    {
        _mediator = mediator;
        _tenantContext = tenantContext;
    }

    [HttpGet("open")]
    public async Task<IActionResult> Open(string? branch, string? segment, DateOnly? from, DateOnly? to, CancellationToken cancellationToken)
    {
        // The tenant context must hold a company id, because its Value is read directly before the
        // query is built.
        var list = await _mediator.Send(
            new GetOpenOrdersQuery(_tenantContext.CompanyId!.Value, 1, branch, segment, from, to),
            cancellationToken);

        return Ok(list);
    }

    [HttpPost("{voucherHeadId:guid}/process")]
    public async Task<IActionResult> Process(Guid voucherHeadId, [FromBody] ProcessSalesOrderRequest request, CancellationToken cancellationToken)
    {
        var result = await _mediator.Send(
            new ProcessSalesOrderCommand(voucherHeadId, request.TargetVoucherTypeId),
            cancellationToken);

        // On success only the new voucher's id, its number and the ProcessingMore flag go back,
        // not the full result.
        return result.Success
            ? Ok(new { result.NewVoucherHeadId, result.NewVoucherNo, ProcessingMore = result.ProcessingMore })
            : BadRequest(result);
    }

    [HttpPost("{voucherHeadId:guid}/cancel")]
    public async Task<IActionResult> Cancel(Guid voucherHeadId, CancellationToken cancellationToken)
    {
        var result = await _mediator.Send(new CancelSalesOrderCommand(voucherHeadId), cancellationToken);
        return result.Success ? NoContent() : BadRequest(result);
    }

    [HttpPatch("parties/{ledgerAccountId:guid}/strict-credit")]
    public async Task<IActionResult> UpdatePartyStrictCredit(Guid ledgerAccountId, [FromBody] UpdatePartyOrderSettingRequest request, CancellationToken cancellationToken)
    {
        var result = await _mediator.Send(
            new UpdatePartyOrderSettingCommand(ledgerAccountId, request.StrictCreditLimitEnforcement),
            cancellationToken);
        return result.Success ? NoContent() : BadRequest(result);
    }
}
