/*
 * Adds cancel and regularize actions for sales vouchers under api/sales/vouchers, for
 * authenticated callers. Both actions build a MediatR command from the route id, the body, and the
 * company and user ids held in the tenant context. A company must therefore be set before either
 * action is called. Failures return 400 with the handler's result. Cancel returns 204 on success,
 * and regularize returns 200 with the new voucher's id and number.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.VoucherCancellation;
using BranoRel.Application.Features.VoucherRegularization;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

/// <summary>
/// The reason text goes to the cancel command unchanged, together with the acting user's id.
/// </summary>
public record CancelVoucherRequest(string Reason);

public record RegularizeMemorandumVoucherRequest(Guid TargetVoucherTypeId);

[ApiController]
[Route("api/sales/vouchers")]
[Authorize]
public class SalesVoucherAdvancedController : ControllerBase
{
    private readonly IMediator _mediator;
    private readonly ICurrentTenantContext _tenantContext;

    public SalesVoucherAdvancedController(IMediator mediator, ICurrentTenantContext tenantContext)
    {
        _mediator = mediator;
        _tenantContext = tenantContext;
    }

    [HttpPost("{voucherHeadId:guid}/cancel")]
    public async Task<IActionResult> Cancel(Guid voucherHeadId, [FromBody] CancelVoucherRequest request, CancellationToken cancellationToken)
    {
        var result = await _mediator.Send(
            new CancelVoucherCommand(voucherHeadId, _tenantContext.CompanyId!.Value, _tenantContext.UserId, request.Reason),
            cancellationToken);
        return result.Success ? NoContent() : BadRequest(result);
    }

    [HttpPost("{voucherHeadId:guid}/regularize")]
    public async Task<IActionResult> RegularizeMemorandum(Guid voucherHeadId, [FromBody] RegularizeMemorandumVoucherRequest request, CancellationToken cancellationToken)
    {
        var result = await _mediator.Send(
            new RegularizeMemorandumVoucherCommand(voucherHeadId, _tenantContext.CompanyId!.Value, _tenantContext.UserId, request.TargetVoucherTypeId),
            cancellationToken);
        return result.Success ? Ok(new { result.NewVoucherHeadId, result.NewVoucherNo }) : BadRequest(result);
    }
}
