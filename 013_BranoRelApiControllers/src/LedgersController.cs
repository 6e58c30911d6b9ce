/*
 * Exposes company-scoped ledger operations over HTTP. Each action packs its route, query or body
 * values into a command or query, sends it through the inherited Mediator, and wraps the handler's
 * result in an HTTP response. Every route hangs under a company id in the path. The class
 * attribute requires an authenticated caller, and each action adds its own permission check.
 * Actions that take a command body first compare the route ids with the ids inside the body and
 * answer 400 on any mismatch, so a handler never receives a request whose path and payload name
 * different records.
 */
using Asp.Versioning;
using BranoRel.Application.Features.Ledgers.Commands;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Application.Features.Ledgers.Queries;
using BranoRel.Application.Common.Models;
using BranoRel.Shared.Pagination;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

/// <summary>
/// The guid constraint on companyId means a path with a non-guid company segment matches none of
/// these actions. The version segment is filled from the ApiVersion declared here.
/// </summary>
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/ledgers")]
[Authorize]
public class LedgersController : BaseApiController
{
    /// <summary>
    /// Paging options are bound from the query string into PaginationRequest and passed unchanged
    /// with the company id. The handler's paged list is returned as 200.
    /// </summary>
    [HttpGet]
    [HasPermission("Ledgers.View")]
    [ProducesResponseType(typeof(BranoRel.Shared.Pagination.PagedList<LedgerDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<BranoRel.Shared.Pagination.PagedList<LedgerDto>>> GetAll(
        Guid companyId,
        [FromQuery] PaginationRequest pagination,
        CancellationToken ct)
    {
        var result = await Mediator.Send(new GetLedgersQuery(companyId, pagination), ct);
        return Ok(result);
    }

    /// <summary>
    /// Accepts either of two permissions, so a caller holding only Vouchers.View can fetch a single
    /// ledger by id but cannot list them through GetAll.
    /// </summary>
    [HttpGet("{ledgerId:guid}")]
    [HasAnyPermission("Ledgers.View", "Vouchers.View")]
    [ProducesResponseType(typeof(LedgerDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<LedgerDto>> GetById(Guid companyId, Guid ledgerId, CancellationToken ct)
    {
        var result = await Mediator.Send(new GetLedgerByIdQuery(companyId, ledgerId), ct);
        return Ok(result);
    }

    /// <summary>
    /// The command arrives in the body and carries its own CompanyId.
    /// </summary>
    [HttpPost]
    [HasPermission("Ledgers.Manage")]
    [ProducesResponseType(typeof(LedgerDto), StatusCodes.Status201Created)]
    public async Task<ActionResult<LedgerDto>> Create(
        Guid companyId,
        CreateLedgerCommand command,
        CancellationToken ct)
    {
        // Without this check, the body could name a company other than the one in the path.
        if (companyId != command.CompanyId)
            return BadRequest("Route companyId does not match request body.");

        var created = await Mediator.Send(command, ct);
        // The Location header points at GetAll for the company, not at the new ledger. The version
        // value is supplied explicitly so the versioned route template can be filled in.
        return CreatedAtAction(nameof(GetAll), new { companyId, version = "1.0" }, created);
    }

    /// <summary>
    /// Sends only the company id. The handler finds or creates the round-off ledger and its
    /// LedgerDto comes back as 200. Like the other ensure actions below, this is a POST because it
    /// may create a record, yet it requires only Ledgers.View rather than Ledgers.Manage.
    /// </summary>
    [HttpPost("ensure-round-off")]
    [HasPermission("Ledgers.View")]
    [ProducesResponseType(typeof(LedgerDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<LedgerDto>> EnsureRoundOffLedger(
        Guid companyId,
        CancellationToken ct)
    {
        var result = await Mediator.Send(new EnsureRoundOffLedgerCommand(companyId), ct);
        return Ok(result);
    }

    /// <summary>Find or create the "TDS Payable" ledger for the company.</summary>
    [HttpPost("ensure-tds-payable")]
    [HasPermission("Ledgers.View")]
    [ProducesResponseType(typeof(LedgerDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<LedgerDto>> EnsureTdsPayableLedger(
        Guid companyId,
        CancellationToken ct)
    {
        var result = await Mediator.Send(new EnsureTdsPayableLedgerCommand(companyId), ct);
        return Ok(result);
    }

    /// <summary>Find or create the "TCS Payable" ledger for the company.</summary>
    [HttpPost("ensure-tcs-payable")]
    [HasPermission("Ledgers.View")]
    [ProducesResponseType(typeof(LedgerDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<LedgerDto>> EnsureTcsPayableLedger(
        Guid companyId,
        CancellationToken ct)
    {
        var result = await Mediator.Send(new EnsureTcsPayableLedgerCommand(companyId), ct);
        return Ok(result);
    }

    /// <summary>Find or create the "Purchase Account" ledger (Purchase Accounts) for the company.</summary>
    [HttpPost("ensure-purchase-account")]
    [HasPermission("Ledgers.View")]
    [ProducesResponseType(typeof(LedgerDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<LedgerDto>> EnsurePurchaseAccountLedger(
        Guid companyId,
        CancellationToken ct)
    {
        var result = await Mediator.Send(new EnsurePurchaseAccountLedgerCommand(companyId), ct);
        return Ok(result);
    }

    /// <summary>Find or create the "Sales Account" ledger (Sales Accounts) for the company.</summary>
    [HttpPost("ensure-sales-account")]
    [HasPermission("Ledgers.View")]
    [ProducesResponseType(typeof(LedgerDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<LedgerDto>> EnsureSalesAccountLedger(
        Guid companyId,
        CancellationToken ct)
    {
        var result = await Mediator.Send(new EnsureSalesAccountLedgerCommand(companyId), ct);
        return Ok(result);
    }

    /// <summary>
    /// Find or create the standard GST output and input ledgers for the company.
    /// </summary>
    [HttpPost("ensure-gst-ledgers")]
    [HasPermission("Ledgers.View")]
    [ProducesResponseType(typeof(BranoRel.Application.Features.Ledgers.Commands.EnsureGstLedgersResult), StatusCodes.Status200OK)]
    public async Task<ActionResult<BranoRel.Application.Features.Ledgers.Commands.EnsureGstLedgersResult>> EnsureGstLedgers(
        Guid companyId,
        CancellationToken ct)
    {
        // Returns an EnsureGstLedgersResult rather than a single LedgerDto, because one call
        // covers several GST ledgers.
        var result = await Mediator.Send(new EnsureGstLedgersCommand(companyId), ct);
        return Ok(result);
    }

    /// <summary>
    /// Find or create the "Production Damage" expense ledger for the company.
    /// </summary>
    [HttpPost("ensure-production-damage")]
    [HasPermission("Ledgers.View")]
    [ProducesResponseType(typeof(LedgerDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<LedgerDto>> EnsureProductionDamageLedger(
        Guid companyId,
        CancellationToken ct)
    {
        var result = await Mediator.Send(new EnsureProductionDamageLedgerCommand(companyId), ct);
        return Ok(result);
    }

    /// <summary>
    /// Both route ids must match the body, for the same reason as in Create.
    /// </summary>
    [HttpPut("{ledgerId:guid}")]
    [HasPermission("Ledgers.Manage")]
    [ProducesResponseType(typeof(LedgerDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<LedgerDto>> Update(
        Guid companyId,
        Guid ledgerId,
        UpdateLedgerCommand command,
        CancellationToken ct)
    {
        // If either id differs, the request fails with 400 before any handler runs. For example, a
        // ledgerId in the path that differs from command.LedgerId is rejected even when the
        // company ids agree.
        if (companyId != command.CompanyId || ledgerId != command.LedgerId)
            return BadRequest("Route parameters do not match request body.");

        var result = await Mediator.Send(command, ct);
        return Ok(result);
    }

    /// <summary>Company-scoped salesman assign; returns number of ledger rows updated.</summary>
    [HttpPost("assign-salesman")]
    [HasPermission("Ledgers.Manage")]
    [ProducesResponseType(typeof(int), StatusCodes.Status200OK)]
    public async Task<ActionResult<int>> AssignSalesman(
        Guid companyId,
        AssignLedgerSalesmanCommand command,
        CancellationToken ct)
    {
        // Only the company id is checked here. The ledgers affected are named inside the command
        // body.
        if (companyId != command.CompanyId)
            return BadRequest("Route parameters do not match request body.");

        // The count is the handler's figure for updated rows, so a 200 with 0 is possible when
        // nothing changed.
        var count = await Mediator.Send(command, ct);
        return Ok(count);
    }

    [HttpPost("delete-many")]
    [HasPermission("Ledgers.Manage")]
    [ProducesResponseType(typeof(DeleteManyResult), StatusCodes.Status200OK)]
    public async Task<ActionResult<DeleteManyResult>> DeleteMany(
        Guid companyId,
        [FromBody] DeleteManyRequest request,
        CancellationToken ct)
    {
        // A missing or null ids array becomes an empty list, so the handler never receives null. A
        // body of {"ids": null} therefore reaches the handler as zero ids. The handler's returned
        // count is wrapped in DeleteManyResult.
        var deleted = await Mediator.Send(new DeleteLedgersCommand(companyId, request.Ids ?? new List<Guid>()), ct);
        return Ok(new DeleteManyResult(deleted));
    }

    /// <summary>
    /// Returns 204 with no body once the command completes. Any value the handler produces is not
    /// used.
    /// </summary>
    [HttpDelete("{ledgerId:guid}")]
    [HasPermission("Ledgers.Manage")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public async Task<IActionResult> Delete(Guid companyId, Guid ledgerId, CancellationToken ct)
    {
        await Mediator.Send(new DeleteLedgerCommand(companyId, ledgerId), ct);
        return NoContent();
    }

    /// <summary>
    /// Although Ids is declared non-nullable, the JSON deserializer can still set it to null when
    /// the body omits it or sends null, which is why DeleteMany guards it.
    /// </summary>
    public sealed record DeleteManyRequest(List<Guid> Ids);
    public sealed record DeleteManyResult(int Deleted);

    /// <summary>
    /// Returns the outstanding bill references for one party ledger,
    /// optionally as of a given date.
    /// </summary>
    [HttpGet("{ledgerId:guid}/pending-bills")]
    [HasPermission("Ledgers.View")]
    [ProducesResponseType(typeof(List<LedgerPendingBillDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<List<LedgerPendingBillDto>>> GetPendingBills(
        Guid companyId,
        Guid ledgerId,
        [FromQuery] DateOnly? asOfDate,
        CancellationToken ct)
    {
        // asOfDate comes from the query string and stays null when absent. The null is passed
        // straight into the query.
        var result = await Mediator.Send(
            new GetLedgerPendingBillsQuery(companyId, ledgerId, asOfDate), ct);
        return Ok(result);
    }

    /// <summary>
    /// Lists the stock value entries stored against one ledger of the company.
    /// </summary>
    [HttpGet("{ledgerId:guid}/stock-value-entries")]
    [HasPermission("Ledgers.View")]
    [ProducesResponseType(typeof(List<LedgerStockValueEntryDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<List<LedgerStockValueEntryDto>>> GetStockValueEntries(
        Guid companyId,
        Guid ledgerId,
        CancellationToken ct)
    {
        var result = await Mediator.Send(new GetLedgerStockValueEntriesQuery(companyId, ledgerId), ct);
        return Ok(result);
    }

    /// <summary>
    /// Sets one stock value entry through a PUT on the collection path. The entry's details travel
    /// in the body, and the saved entry is returned.
    /// </summary>
    [HttpPut("{ledgerId:guid}/stock-value-entries")]
    [HasPermission("Ledgers.Manage")]
    [ProducesResponseType(typeof(LedgerStockValueEntryDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<LedgerStockValueEntryDto>> SetStockValueEntry(
        Guid companyId,
        Guid ledgerId,
        SetLedgerStockValueEntryCommand command,
        CancellationToken ct)
    {
        // Both route ids must match the body. Otherwise the entry could be written against a
        // ledger or company other than the one in the path.
        if (companyId != command.CompanyId || ledgerId != command.LedgerId)
            return BadRequest("Route parameters do not match request body.");

        var result = await Mediator.Send(command, ct);
        return Ok(result);
    }

    /// <summary>
    /// The entry id comes only from the path, and all three ids go into the command. The response
    /// is 204 with no body.
    /// </summary>
    [HttpDelete("{ledgerId:guid}/stock-value-entries/{entryId:guid}")]
    [HasPermission("Ledgers.Manage")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public async Task<IActionResult> DeleteStockValueEntry(
        Guid companyId,
        Guid ledgerId,
        Guid entryId,
        CancellationToken ct)
    {
        await Mediator.Send(new DeleteLedgerStockValueEntryCommand(companyId, ledgerId, entryId), ct);
        return NoContent();
    }
}
