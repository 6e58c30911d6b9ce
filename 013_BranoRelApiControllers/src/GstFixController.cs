/*
 * Applies GSTR-1 fixes for one company. The body's voucher and item fix lists are combined with
 * the route companyId into one ResolveGstr1IssuesCommand, and the handler's GstFixResultDto is
 * returned as 200. The endpoint requires Vouchers.Alter.
 */
using Asp.Versioning;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.Compliance.Gstr1Fix;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

public sealed record GstFixRequest(
    IReadOnlyList<GstVoucherFixInput> Vouchers,
    IReadOnlyList<GstItemFixInput> Items);

[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/compliance/gstr1/fixes")]
[Authorize]
public class GstFixController : BaseApiController
{
    [HttpPost]
    [HasPermission("Vouchers.Alter")]
    [ProducesResponseType(typeof(GstFixResultDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<GstFixResultDto>> Apply(
        Guid companyId, [FromBody] GstFixRequest body, CancellationToken ct)
    {
        // If the body omits a list, it binds as null and is replaced with an empty array, so the
        // handler always gets two non-null lists. For example, sending only vouchers yields an
        // empty Items list.
        var result = await Mediator.Send(
            new ResolveGstr1IssuesCommand(
                companyId,
                body.Vouchers ?? Array.Empty<GstVoucherFixInput>(),
                body.Items ?? Array.Empty<GstItemFixInput>()),
            ct);
        return Ok(result);
    }
}
