/*
 * Manages a company's saved report definitions and runs reports, passing each request to the
 * inherited Mediator. Create and Update share one save command and differ only in the report id,
 * which is null for Create and taken from the route for Update. These request bodies carry no
 * company id, so the route value is copied into every command instead of being compared with the
 * body. Listing, reading, cataloguing and running need View permission, while saving and deleting
 * need Manage.
 */
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.Designer.Reports;
using Asp.Versioning;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

[ApiVersion("1.0")]
[Authorize]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/custom-reports")]
public class CustomReportsController : BaseApiController
{
    [HttpGet]
    [HasPermission("Reports.View")]
    [ProducesResponseType(typeof(IReadOnlyList<CustomReportSummaryDto>), 200)]
    public async Task<ActionResult<IReadOnlyList<CustomReportSummaryDto>>> GetAll(Guid companyId, CancellationToken ct)
    {
        var result = await Mediator.Send(new GetCustomReportsQuery(companyId), ct);
        return Ok(result);
    }

    [HttpGet("{reportId:guid}")]
    [HasPermission("Reports.View")]
    [ProducesResponseType(typeof(CustomReportDto), 200)]
    public async Task<ActionResult<CustomReportDto>> Get(Guid companyId, Guid reportId, CancellationToken ct)
    {
        var result = await Mediator.Send(new GetCustomReportQuery(companyId, reportId), ct);
        return Ok(result);
    }

    [HttpGet("catalog")]
    [HasPermission("Reports.View")]
    [ProducesResponseType(typeof(ReportDesignerCatalogDto), 200)]
    public async Task<ActionResult<ReportDesignerCatalogDto>> Catalog(Guid companyId, CancellationToken ct)
    {
        // The catalog query is built without arguments, so the route company id is not passed to
        // it.
        var result = await Mediator.Send(new GetReportDesignerCatalogQuery(), ct);
        return Ok(result);
    }

    [HttpPost]
    [HasPermission("Reports.Manage")]
    [ProducesResponseType(typeof(CustomReportDto), 200)]
    public async Task<ActionResult<CustomReportDto>> Create(
        Guid companyId,
        SaveCustomReportRequest request,
        CancellationToken ct)
    {
        var result = await Mediator.Send(
            new SaveCustomReportCommand(companyId, null, request.Name, request.Description, request.DefinitionJson),
            ct);
        // Returns 200 with the saved report rather than 201, unlike the create actions of the
        // other controllers.
        return Ok(result);
    }

    [HttpPut("{reportId:guid}")]
    [HasPermission("Reports.Manage")]
    [ProducesResponseType(typeof(CustomReportDto), 200)]
    public async Task<ActionResult<CustomReportDto>> Update(
        Guid companyId,
        Guid reportId,
        SaveCustomReportRequest request,
        CancellationToken ct)
    {
        var result = await Mediator.Send(
            new SaveCustomReportCommand(companyId, reportId, request.Name, request.Description, request.DefinitionJson),
            ct);
        // The report id comes only from the route, so the body cannot redirect the save to a
        // different report.
        return Ok(result);
    }

    [HttpDelete("{reportId:guid}")]
    [HasPermission("Reports.Manage")]
    [ProducesResponseType(204)]
    public async Task<IActionResult> Delete(Guid companyId, Guid reportId, CancellationToken ct)
    {
        await Mediator.Send(new DeleteCustomReportCommand(companyId, reportId), ct);
        return NoContent();
    }

    [HttpPost("run")]
    [HasPermission("Reports.View")]
    [ProducesResponseType(typeof(ReportResultDto), 200)]
    public async Task<ActionResult<ReportResultDto>> Run(
        Guid companyId,
        RunCustomReportRequest request,
        CancellationToken ct)
    {
        // The report id and an inline definition both come from the request body. They are
        // forwarded together with the from and to dates, with no checks made here.
        var result = await Mediator.Send(
            new RunCustomReportQuery(companyId, request.ReportId, request.DefinitionJson, request.FromDate, request.ToDate),
            ct);
        return Ok(result);
    }
}
