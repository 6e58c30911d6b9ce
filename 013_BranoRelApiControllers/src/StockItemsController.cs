/*
 * Exposes a company's stock items, their bills of materials, rate history and purchase-rate alert
 * settings over versioned HTTP routes. Each action builds or receives a query or command, sends it
 * through Mediator and wraps the handler's result in a status code. Reads require Inventory.View,
 * writes Inventory.Manage, on top of the class-level Authorize. Where a command body repeats ids
 * from the route, the action rejects mismatches before sending. The two settings actions use
 * routes starting with "/", so they sit outside the stock-items prefix.
 */
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.Inventory;
using BranoRel.Application.Features.Inventory.Commands;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Application.Features.Inventory.Queries;
using BranoRel.Application.Features.Inventory.RateHistory;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Asp.Versioning;

namespace BranoRel.Api.Controllers;

/// <summary>
/// The guid constraint on companyId means a path with a non-GUID segment does not match any action
/// here.
/// </summary>
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/stock-items")]
[Authorize]
public class StockItemsController : BaseApiController
{
    [HttpGet]
    [HasPermission("Inventory.View")]
    [ProducesResponseType(typeof(IReadOnlyCollection<StockItemDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<IReadOnlyCollection<StockItemDto>>> GetAll(Guid companyId, [FromQuery] string? searchTerm, CancellationToken ct)
    {
        // searchTerm is null when the query string omits it and is passed to the query unchanged.
        var result = await Mediator.Send(new GetStockItemsQuery(companyId, searchTerm), ct);
        return Ok(result);
    }

    [HttpGet("stock-levels")]
    [HasPermission("Inventory.View")]
    [ProducesResponseType(typeof(IReadOnlyList<StockLevelDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<IReadOnlyList<StockLevelDto>>> GetStockLevels(
        Guid companyId, [FromQuery] bool includeInactive, CancellationToken ct)
    {
        // includeInactive binds to false when absent from the query string.
        var result = await Mediator.Send(new GetStockLevelsQuery(companyId, includeInactive), ct);
        return Ok(result);
    }

    [HttpPut("stock-levels")]
    [HasPermission("Inventory.Manage")]
    [ProducesResponseType(typeof(int), StatusCodes.Status200OK)]
    public async Task<ActionResult<int>> SaveStockLevels(
        Guid companyId, [FromBody] IReadOnlyList<StockLevelUpdate> items, CancellationToken ct)
    {
        // The body list goes to the command as is, and the handler's int result is returned
        // unchanged.
        var result = await Mediator.Send(new SaveStockLevelsCommand(companyId, items), ct);
        return Ok(result);
    }

    [HttpPost]
    [HasPermission("Inventory.Manage")]
    [ProducesResponseType(typeof(StockItemDto), StatusCodes.Status201Created)]
    public async Task<ActionResult<StockItemDto>> Create(Guid companyId, CreateStockItemCommand command, CancellationToken ct)
    {
        // The command carries its own CompanyId. Without this check it would run against the
        // body's company regardless of the URL, so the two must agree before anything is sent.
        if (companyId != command.CompanyId)
        {
            return BadRequest("Route companyId does not match request body.");
        }

        var response = await Mediator.Send(command, ct);
        // There is no single-item GET, so the Location header points at GetAll for the company.
        // The route values fill companyId and the version segment of the template.
        return CreatedAtAction(nameof(GetAll), new { companyId, version = "1.0" }, response);
    }

    [HttpPut("{id:guid}")]
    [HasPermission("Inventory.Manage")]
    [ProducesResponseType(typeof(StockItemDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<StockItemDto>> Update(Guid companyId, Guid id, UpdateStockItemCommand command, CancellationToken ct)
    {
        // Both the company and the item id must match the route. A body aimed at another item is
        // refused with 400 rather than updated.
        if (companyId != command.CompanyId || id != command.Id)
        {
            return BadRequest("Route parameters do not match request body.");
        }

        var response = await Mediator.Send(command, ct);
        return Ok(response);
    }

    [HttpPost("{id:guid}/favorite")]
    [HasPermission("Inventory.Manage")]
    [ProducesResponseType(typeof(StockItemDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<StockItemDto>> SetFavorite(Guid companyId, Guid id, [FromBody] SetFavoriteRequest request, CancellationToken ct)
    {
        // Only IsFavorite is read from the body, and the ids come from the route. The same POST
        // both sets and clears the flag.
        var response = await Mediator.Send(new SetStockItemFavoriteCommand(companyId, id, request.IsFavorite), ct);
        return Ok(response);
    }

    [HttpDelete("{id:guid}")]
    [HasPermission("Inventory.Manage")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public async Task<IActionResult> Delete(Guid companyId, Guid id, CancellationToken ct)
    {
        // The 204 is returned only after the handler completes. An exception from the handler
        // propagates instead.
        await Mediator.Send(new DeleteStockItemCommand(companyId, id), ct);
        return NoContent();
    }

    /// <summary>Bulk delete; Deleted = number of rows removed.</summary>
    [HttpPost("delete-many")]
    [HasPermission("Inventory.Manage")]
    [ProducesResponseType(typeof(DeleteManyResult), StatusCodes.Status200OK)]
    public async Task<ActionResult<DeleteManyResult>> DeleteMany(Guid companyId, [FromBody] DeleteManyRequest request, CancellationToken ct)
    {
        // A body with null or missing Ids becomes an empty collection via the [] expression, so
        // the command never receives null. The handler's count is wrapped as Deleted.
        var count = await Mediator.Send(new DeleteStockItemsCommand(companyId, request.Ids ?? []), ct);
        return Ok(new DeleteManyResult(count));
    }

    /// <summary>
    /// Nested request and response shapes used only by DeleteMany.
    /// </summary>
    public sealed record DeleteManyRequest(List<Guid> Ids);
    public sealed record DeleteManyResult(int Deleted);

    /// <summary>
    /// Per-item query report for a period, optionally filtered by party ledger.
    /// </summary>
    [HttpGet("{id:guid}/stock-query")]
    [HasPermission("Inventory.View")]
    [ProducesResponseType(typeof(StockItemQueryDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<StockItemQueryDto>> StockQuery(
        Guid companyId,
        Guid id,
        [FromQuery] DateOnly? fromDate,
        [FromQuery] DateOnly? toDate,
        [FromQuery] Guid? partyLedgerId,
        CancellationToken ct)
    {
        // Any of fromDate, toDate and partyLedgerId may be null, and they are passed through
        // without defaults or range checks.
        var result = await Mediator.Send(new GetStockItemQueryDetailQuery(companyId, id, fromDate, toDate, partyLedgerId), ct);
        return Ok(result);
    }

    /// <summary>
    /// Item rate history for the given side (sales or purchase; empty means sales),
    /// optionally filtered by party ledger and as-of date.
    /// </summary>
    [HttpGet("rate-history")]
    [HasPermission("Inventory.View")]
    [ProducesResponseType(typeof(ItemRateHistoryDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<ItemRateHistoryDto>> GetRateHistory(
        Guid companyId,
        [FromQuery] string side,
        [FromQuery] Guid? partyLedgerId,
        [FromQuery] DateOnly? asOfDate,
        CancellationToken ct)
    {
        // Maps side case-insensitively. For example, "PURCHASE" gives Purchase, null or "" gives
        // Sales, "Sales" gives Sales, and "buy" gives null.
        var parsedSide = string.Equals(side, "purchase", StringComparison.OrdinalIgnoreCase)
            ? ItemHistoryRateSide.Purchase
            : string.IsNullOrEmpty(side) || string.Equals(side, "sales", StringComparison.OrdinalIgnoreCase)
                ? ItemHistoryRateSide.Sales
                : (ItemHistoryRateSide?)null;
        // Null arises only for unrecognised text, which makes the later .Value safe.
        if (parsedSide is null)
            return BadRequest("side must be 'sales' or 'purchase'.");

        // partyLedgerId and asOfDate are optional filters forwarded as received.
        var result = await Mediator.Send(
            new GetItemRateHistoryQuery(companyId, parsedSide.Value, partyLedgerId, asOfDate), ct);
        return Ok(result);
    }

    /// <summary>
    /// History rate per stock item for the given side, keyed by item id.
    /// </summary>
    [HttpGet("history-rates")]
    [HasPermission("Inventory.View")]
    [ProducesResponseType(typeof(IReadOnlyDictionary<Guid, decimal>), StatusCodes.Status200OK)]
    public async Task<ActionResult<IReadOnlyDictionary<Guid, decimal>>> GetHistoryRates(
        Guid companyId, [FromQuery] string side, CancellationToken ct)
    {
        // Same side parsing as GetRateHistory. A change to accepted values has to be made in both
        // places.
        var parsedSide = string.Equals(side, "purchase", StringComparison.OrdinalIgnoreCase)
            ? ItemHistoryRateSide.Purchase
            : string.IsNullOrEmpty(side) || string.Equals(side, "sales", StringComparison.OrdinalIgnoreCase)
                ? ItemHistoryRateSide.Sales
                : (ItemHistoryRateSide?)null;
        if (parsedSide is null)
            return BadRequest("side must be 'sales' or 'purchase'.");

        // The result is a map from stock item id to rate for the chosen side.
        var result = await Mediator.Send(new GetItemHistoryRatesQuery(companyId, parsedSide.Value), ct);
        return Ok(result);
    }

    /// <summary>The company's abnormal-purchase-rate alert (off, or the change % that warns).</summary>
    [HttpGet("/api/v{version:apiVersion}/companies/{companyId:guid}/settings/purchase-rate-alert")]
    [HasPermission("Inventory.View")]
    [ProducesResponseType(typeof(PurchaseRateAlertSettingsDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<PurchaseRateAlertSettingsDto>> GetPurchaseRateAlert(Guid companyId, CancellationToken ct)
        => Ok(await Mediator.Send(new GetPurchaseRateAlertSettingsQuery(companyId), ct));

    /// <summary>
    /// Shares the absolute settings route with the GET above but requires Inventory.Manage.
    /// </summary>
    [HttpPut("/api/v{version:apiVersion}/companies/{companyId:guid}/settings/purchase-rate-alert")]
    [HasPermission("Inventory.Manage")]
    [ProducesResponseType(typeof(PurchaseRateAlertSettingsDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<PurchaseRateAlertSettingsDto>> SetPurchaseRateAlert(
        Guid companyId, SetPurchaseRateAlertSettingsCommand command, CancellationToken ct)
    {
        // The body's CompanyId must equal the route's, as in Create.
        if (companyId != command.CompanyId)
        {
            return BadRequest("Route companyId does not match request body.");
        }

        return Ok(await Mediator.Send(command, ct));
    }

    /// <summary>
    /// Stock by branch for one item.
    /// </summary>
    [HttpGet("{id:guid}/cross-branch-stock")]
    [HasPermission("Inventory.View")]
    [ProducesResponseType(typeof(CrossBranchItemStockDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<CrossBranchItemStockDto>> GetCrossBranchStock(Guid companyId, Guid id, CancellationToken ct)
    {
        // Returns the handler's per-branch stock for the item named in the route.
        var result = await Mediator.Send(new GetCrossBranchStockQuery(companyId, id), ct);
        return Ok(result);
    }

    [HttpGet("{id:guid}/boms")]
    [HasPermission("Inventory.View")]
    [ProducesResponseType(typeof(List<BomDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<List<BomDto>>> GetBoms(Guid companyId, Guid id, CancellationToken ct)
    {
        // Lists the BOMs of the stock item given by id.
        var result = await Mediator.Send(new GetStockItemBomsQuery(companyId, id), ct);
        return Ok(result);
    }

    [HttpPost("{id:guid}/boms")]
    [HasPermission("Inventory.Manage")]
    [ProducesResponseType(typeof(BomDto), StatusCodes.Status201Created)]
    public async Task<ActionResult<BomDto>> CreateBom(Guid companyId, Guid id, CreateStockItemBomCommand command, CancellationToken ct)
    {
        // The command names its item as StockItemId, which must equal the route id, and its
        // company must equal companyId.
        if (companyId != command.CompanyId || id != command.StockItemId)
        {
            return BadRequest("Route parameters do not match request body.");
        }
        var result = await Mediator.Send(command, ct);
        // Location points at the item's BOM list, so the route values include id as well as
        // companyId and version.
        return CreatedAtAction(nameof(GetBoms), new { companyId, id, version = "1.0" }, result);
    }

    [HttpPost("import-boms")]
    [HasPermission("Inventory.Manage")]
    [ProducesResponseType(typeof(ImportBomsResultDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<ImportBomsResultDto>> ImportBoms(Guid companyId, [FromBody] List<ImportBomRowInput> rows, CancellationToken ct)
    {
        // Rows come from the JSON body and go to the command in one batch. The handler's result
        // describes the import outcome.
        var result = await Mediator.Send(new ImportBomsFromExcelCommand(companyId, rows), ct);
        return Ok(result);
    }

    /// <summary>
    /// BOM update and delete routes are keyed by bomId alone, with no stock item id in the path.
    /// </summary>
    [HttpPut("boms/{bomId:guid}")]
    [HasPermission("Inventory.Manage")]
    [ProducesResponseType(typeof(BomDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<BomDto>> UpdateBom(Guid companyId, Guid bomId, UpdateStockItemBomCommand command, CancellationToken ct)
    {
        // bomId in the route must equal the command's BomId.
        if (companyId != command.CompanyId || bomId != command.BomId)
        {
            return BadRequest("Route parameters do not match request body.");
        }
        var result = await Mediator.Send(command, ct);
        return Ok(result);
    }

    [HttpDelete("boms/{bomId:guid}")]
    [HasPermission("Inventory.Manage")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public async Task<IActionResult> DeleteBom(Guid companyId, Guid bomId, CancellationToken ct)
    {
        // Returns 204 once the handler finishes. No body is returned.
        await Mediator.Send(new DeleteStockItemBomCommand(companyId, bomId), ct);
        return NoContent();
    }
}
