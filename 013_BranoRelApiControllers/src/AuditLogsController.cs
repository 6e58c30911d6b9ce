using Asp.Versioning;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.AuditLogs.Dtos;
using BranoRel.Application.Features.AuditLogs.Queries;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

/// <summary>
/// Read side of the company's audit trail: paged log entries, the field-level changes between
/// old and new record images, and the entity names present in the trail.
/// </summary>
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/audit-logs")]
[Authorize]
public class AuditLogsController : BaseApiController
{
    /// <summary>
    /// All filters are optional and combine; a null filter means no restriction on that field.
    /// </summary>
    [HttpGet]
    [HasPermission("AuditLog.View")]
    [ProducesResponseType(typeof(AuditLogPageDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<AuditLogPageDto>> GetAuditLogs(
        Guid companyId,
        [FromQuery] Guid? userId,
        [FromQuery] string? entityName,
        [FromQuery] string? action,
        [FromQuery] DateOnly? fromDate,
        [FromQuery] DateOnly? toDate,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 50,
        CancellationToken ct = default)
    {
        // Paging defaults to page 1 of 50 when omitted; values are passed on unvalidated, so range
        // limits belong to the query handler.
        var result = await Mediator.Send(new GetAuditLogsQuery(
            companyId, userId, entityName, action, fromDate, toDate, page, pageSize), ct);
        return Ok(result);
    }

    /// <summary>
    /// What was changed and by whom — only the columns an update actually moved, old value to new.
    /// </summary>
    [HttpGet("changes")]
    [HasPermission("AuditLog.View")]
    [ProducesResponseType(typeof(AuditChangesDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<AuditChangesDto>> GetChanges(
        Guid companyId,
        [FromQuery] DateOnly? fromDate,
        [FromQuery] DateOnly? toDate,
        [FromQuery] string? entityName,
        [FromQuery] Guid? userId,
        [FromQuery] bool onlyMajor = false,
        [FromQuery] decimal majorPercent = 10m,
        [FromQuery] bool includeCreated = false,
        CancellationToken ct = default)
    {
        // majorPercent only matters when onlyMajor is true; the default 10 means a change counts
        // as major at ten percent or more, per the handler. includeCreated adds inserts, which
        // have no old image to compare.
        var result = await Mediator.Send(new GetAuditChangesQuery(
            companyId, fromDate, toDate, entityName, userId, onlyMajor, majorPercent, includeCreated),
            ct);
        return Ok(result);
    }

    /// <summary>Distinct entities in this company's trail, for the viewer's entity-type filter.</summary>
    [HttpGet("entity-names")]
    [HasPermission("AuditLog.View")]
    [ProducesResponseType(typeof(IReadOnlyList<string>), StatusCodes.Status200OK)]
    public async Task<ActionResult<IReadOnlyList<string>>> GetEntityNames(Guid companyId, CancellationToken ct)
    {
        // Scoped by companyId so the filter list never offers entities from another tenant's
        // trail.
        var result = await Mediator.Send(new GetAuditLogEntityNamesQuery(companyId), ct);
        return Ok(result);
    }
}
