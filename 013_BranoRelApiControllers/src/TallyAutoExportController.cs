/*
 * Manages per-company Tally export profiles under a route keyed by a company GUID, and every
 * action requires DataImport.Manage. Create and Update send the same save command and differ only
 * in the profile id they pass. Named actions on one profile go to a separate command that returns
 * a bool.
 */
using BranoRel.Application.Common.Models;
using Asp.Versioning;
using BranoRel.Application.Features.TallyImport.AutoExport;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

/// <summary>
/// Scheduled / auto-export profiles per company. Gated by DataImport.Manage.
/// </summary>
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/tally-auto-export")]
[Authorize]
public class TallyAutoExportController : BaseApiController
{
    [HttpGet]
    [HasPermission("DataImport.Manage")]
    [ProducesResponseType(typeof(List<TallyExportProfileDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<List<TallyExportProfileDto>>> List(Guid companyId, CancellationToken ct)
    {
        // The guid route constraint means a non-GUID companyId never reaches this action.
        var result = await Mediator.Send(new GetTallyExportProfilesQuery(companyId), ct);
        return Ok(result);
    }

    [HttpPost]
    [HasPermission("DataImport.Manage")]
    [ProducesResponseType(typeof(TallyExportProfileDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<TallyExportProfileDto>> Create(Guid companyId, [FromBody] SaveTallyExportProfileRequest request, CancellationToken ct)
    {
        // A null id marks this save as a new profile, while Update passes the route id.
        var result = await Mediator.Send(new SaveTallyExportProfileCommand(companyId, null, request), ct);
        return Ok(result);
    }

    [HttpPut("{id:guid}")]
    [HasPermission("DataImport.Manage")]
    [ProducesResponseType(typeof(TallyExportProfileDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<TallyExportProfileDto>> Update(Guid companyId, Guid id, [FromBody] SaveTallyExportProfileRequest request, CancellationToken ct)
    {
        var result = await Mediator.Send(new SaveTallyExportProfileCommand(companyId, id, request), ct);
        return Ok(result);
    }

    /// <summary>
    /// The last route segment can be any string, and the handler interprets it.
    /// </summary>
    [HttpPost("{id:guid}/{actionName}")]
    [HasPermission("DataImport.Manage")]
    [ProducesResponseType(typeof(bool), StatusCodes.Status200OK)]
    public async Task<ActionResult<bool>> Act(Guid companyId, Guid id, [FromRoute(Name = "actionName")] string action, CancellationToken ct)
    {
        // The action name is forwarded unvalidated, and the bool result comes straight from the
        // handler.
        var result = await Mediator.Send(new TallyExportProfileActionCommand(companyId, id, action), ct);
        return Ok(result);
    }
}
