/*
 * Lets head office list the vouchers it has sent to branches and send a voucher to a branch. Both
 * endpoints are scoped by the route companyId and forwarded to the mediator. Listing needs
 * Branches.View and sending needs Branches.Manage; a send returns the resulting
 * HqBranchVoucherDto.
 */
using Asp.Versioning;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.BranchSync.HqVouchers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/hq-vouchers")]
[Authorize]
public class HqBranchVouchersController : BaseApiController
{
    [HttpGet]
    [HasPermission("Branches.View")]
    [ProducesResponseType(typeof(List<HqBranchVoucherDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<List<HqBranchVoucherDto>>> List(
        Guid companyId,
        [FromQuery] Guid? branchId,
        [FromQuery] string? status,
        CancellationToken ct)
    {
        // branchId and status are optional query filters passed through as received, possibly
        // null. status stays an unparsed string at this layer.
        var result = await Mediator.Send(
            new GetHqBranchVouchersQuery(companyId, branchId, status), ct);
        return Ok(result);
    }

    [HttpPost("send")]
    [HasPermission("Branches.Manage")]
    [ProducesResponseType(typeof(HqBranchVoucherDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<HqBranchVoucherDto>> Send(
        Guid companyId,
        [FromBody] SendVoucherToBranchRequest request,
        CancellationToken ct)
    {
        // Only VoucherId and BranchId are read from the body; companyId always comes from the
        // route.
        var result = await Mediator.Send(
            new SendVoucherToBranchCommand(companyId, request.VoucherId, request.BranchId), ct);
        return Ok(result);
    }
}
