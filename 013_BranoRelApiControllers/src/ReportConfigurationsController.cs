/*
 * Reads and updates a company's report configurations over HTTP through the inherited Mediator.
 * GET returns all of the company's configurations. PUT, keyed by reportKey, upserts one entry by
 * unpacking the body into UpsertReportConfigurationCommand.
 */
using Asp.Versioning;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.Reports.Commands;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Application.Features.Reports.Queries;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/report-configurations")]
[Authorize]
public class ReportConfigurationsController : BaseApiController
{
    [HttpGet]
    [HasPermission("Reports.View")]
    [ProducesResponseType(typeof(ReportConfigurationsDto), 200)]
    public async Task<ActionResult<ReportConfigurationsDto>> Get(Guid companyId, CancellationToken ct)
        => Ok(await Mediator.Send(new GetReportConfigurationsQuery(companyId), ct));

    /// <summary>
    /// reportKey comes from the route, not the body. The five body values are passed positionally
    /// as account group, item group, days threshold, growth percent and minimum amount, so a change
    /// to the command's parameter order needs the same reordering here.
    /// </summary>
    [HttpPut("{reportKey}")]
    [HasPermission("Reports.Manage")]
    [ProducesResponseType(typeof(ReportConfigurationLineDto), 200)]
    public async Task<ActionResult<ReportConfigurationLineDto>> Upsert(
        Guid companyId, string reportKey, [FromBody] UpsertReportConfigurationRequest request, CancellationToken ct)
        => Ok(await Mediator.Send(new UpsertReportConfigurationCommand(
            companyId, reportKey,
            request.AccountGroupId, request.ItemGroupId,
            request.DaysThreshold, request.GrowthPercent, request.MinAmount), ct));
}
