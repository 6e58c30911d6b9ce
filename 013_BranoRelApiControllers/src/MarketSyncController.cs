/*
 * Exposes market sync for one company over HTTP: reading and updating its configuration, testing a
 * connection, starting a sync by hand, reading sync logs and getting API documentation links. Each
 * action builds a query or command from the route company id plus query-string or body values,
 * awaits it through the inherited Mediator with the request's cancellation token, and returns the
 * result as 200 OK. The class-level "InternalStaff" policy covers every action, and the actions
 * share no state beyond Mediator.
 */
using Asp.Versioning;
using BranoRel.Application.Features.MarketSync.Commands;
using BranoRel.Application.Features.MarketSync.Dtos;
using BranoRel.Application.Features.MarketSync.Queries;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/market-sync")]
[Authorize(Policy = "InternalStaff")]
public class MarketSyncController : BaseApiController
{
    [HttpGet("config")]
    [ProducesResponseType(typeof(MarketSyncConfigurationDto), 200)]
    public async Task<ActionResult<MarketSyncConfigurationDto>> GetConfig(Guid companyId, CancellationToken ct)
    {
        var result = await Mediator.Send(new GetMarketSyncConfigQuery(companyId), ct);
        return Ok(result);
    }

    [HttpPut("config")]
    [ProducesResponseType(typeof(MarketSyncConfigurationDto), 200)]
    public async Task<ActionResult<MarketSyncConfigurationDto>> UpdateConfig(Guid companyId, [FromBody] UpdateMarketSyncConfigurationDto dto, CancellationToken ct)
    {
        var result = await Mediator.Send(new UpdateMarketSyncConfigCommand(companyId, dto), ct);
        return Ok(result);
    }

    [HttpPost("test-connection")]
    [ProducesResponseType(typeof(MarketConnectionTestResultDto), 200)]
    public async Task<ActionResult<MarketConnectionTestResultDto>> TestConnection(Guid companyId, [FromBody] TestMarketConnectionCommand command, CancellationToken ct)
    {
        // The body may carry its own company id; the route value always replaces it, so the test
        // runs only against the company in the route.
        if (command.CompanyId != companyId)
        {
            // The with-expression builds a new command that differs only in CompanyId, so every
            // other value from the body is kept.
            command = command with { CompanyId = companyId };
        }
        var result = await Mediator.Send(command, ct);
        return Ok(result);
    }

    [HttpPost("sync-now")]
    [ProducesResponseType(typeof(MarketSyncExecutionResultDto), 200)]
    public async Task<ActionResult<MarketSyncExecutionResultDto>> SyncNow(Guid companyId, [FromQuery] string module = "All", CancellationToken ct = default)
    {
        // The trigger value is the fixed text "Manual", and module comes from the query string,
        // falling back to "All" when it is absent; no check on module is made here.
        var result = await Mediator.Send(new TriggerMarketSyncNowCommand(companyId, "Manual", module), ct);
        return Ok(result);
    }

    [HttpGet("logs")]
    [ProducesResponseType(typeof(List<MarketSyncLogDto>), 200)]
    public async Task<ActionResult<List<MarketSyncLogDto>>> GetLogs(Guid companyId, [FromQuery] int limit = 50, CancellationToken ct = default)
    {
        // limit defaults to 50 and is passed on unchecked, so zero or negative values reach the
        // query as sent.
        var result = await Mediator.Send(new GetMarketSyncLogsQuery(companyId, limit), ct);
        return Ok(result);
    }

    [HttpGet("api-links")]
    [ProducesResponseType(typeof(MarketApiDocumentationDto), 200)]
    public async Task<ActionResult<MarketApiDocumentationDto>> GetApiLinks(Guid companyId, CancellationToken ct = default)
    {
        // The origin is only the request scheme and host (with any port), with no path base and no
        // trailing slash.
        var baseUrl = $"{Request.Scheme}://{Request.Host}";
        var result = await Mediator.Send(new GetMarketApiDocumentationQuery(companyId, baseUrl), ct);
        return Ok(result);
    }
}
