/*
 * Answers a GET for one company's branch-integrity status by sending a query built from the
 * route's company id through the mediator, then returning the result with a 200 response.
 */
using BranoRel.Application.Features.BranchSync.RestoreCheck;
using Asp.Versioning;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

/// <summary>
/// Every request needs an authenticated caller, and the guid route constraint keeps non-GUID
/// company ids from reaching Get.
/// </summary>
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/branch-integrity")]
[Authorize]
public class BranchIntegrityController : BaseApiController
{
    /// <summary>Is this company's branch config present on the connected backend?</summary>
    [HttpGet]
    [Authorize(Policy = "InternalStaff")]
    [ProducesResponseType(typeof(BranchIntegrityStatusDto), 200)]
    public async Task<ActionResult<BranchIntegrityStatusDto>> Get(Guid companyId, CancellationToken ct)
        => Ok(await Mediator.Send(new GetBranchIntegrityStatusQuery(companyId), ct));
}
