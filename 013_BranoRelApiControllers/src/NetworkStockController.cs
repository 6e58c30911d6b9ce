/*
 * Serves two company-scoped stock reads, each built by a Mediator query. One is a single branch's
 * own item balances packaged as a NetworkStockPayload, which requires Branches.Sync. The other is
 * a filtered, paged and sorted cross-branch view, which requires Inventory.View.
 */
using Asp.Versioning;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.BranchSync.NetworkStock;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

/// <summary>
/// Stock visibility across the branch network, plus a branch's package of its own balances
/// for sync.
/// </summary>
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}")]
[Authorize]
public class NetworkStockController : BaseApiController
{
    /// <summary>This (source) branch's current item balances, as the package it ships central.</summary>
    [HttpGet("branches/{branchId:guid}/sync/network-stock")]
    [HasPermission("Branches.Sync")]
    [ProducesResponseType(typeof(NetworkStockPayload), 200)]
    public async Task<ActionResult<NetworkStockPayload>> Package(
        Guid companyId, Guid branchId, CancellationToken ct)
    {
        // The query takes the companyId and branchId from the route, so it packages only that
        // branch's balances.
        var result = await Mediator.Send(new GetNetworkStockPackageQuery(companyId, branchId), ct);
        return Ok(result);
    }

    /// <summary>Cross-branch stock visibility.</summary>
    [HttpGet("network-stock")]
    [HasPermission("Inventory.View")]
    [ProducesResponseType(typeof(NetworkStockDto), 200)]
    public async Task<ActionResult<NetworkStockDto>> Get(
        Guid companyId,
        [FromQuery] string? search,
        [FromQuery] bool onlyShortHere = false,
        [FromQuery] Guid? stockItemId = null,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 5000,
        [FromQuery] string? groupName = null,
        [FromQuery] Guid? stockGroupId = null,
        [FromQuery] Guid? branchId = null,
        [FromQuery] bool onlyHeldElsewhere = false,
        [FromQuery] NetworkStockSort sort = NetworkStockSort.Name,
        CancellationToken ct = default)
    {
        // The query-string values are passed by position, so their order must match
        // GetNetworkStockQuery's parameters. Swapping same-typed arguments such as page and
        // pageSize, or the two bool flags, would still compile but give wrong results. When
        // nothing is given, page is 1, pageSize 5000, both flags are false and sort is Name. Page
        // and pageSize are not range-checked here, so a value like 0 reaches the handler
        // unchanged.
        var result = await Mediator.Send(
            new GetNetworkStockQuery(companyId, search, onlyShortHere, stockItemId,
                page, pageSize, groupName, stockGroupId, branchId, onlyHeldElsewhere, sort), ct);
        return Ok(result);
    }
}
