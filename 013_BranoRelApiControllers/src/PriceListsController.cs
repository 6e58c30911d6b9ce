/*
 * Exposes the company-scoped price list endpoints for API version 1.0: the class-wide Authorize
 * attribute applies to every action, reads also need Inventory.View, and writes need
 * Inventory.Manage. Each action takes the route companyId, any optional query ids and the body,
 * and packs them into one query or command. It sends that request through Mediator with the
 * caller's cancellation token and returns the handler's result through Ok. The controller keeps no
 * state and does no checking of its own, so all validation and lookup rules are in the handlers.
 */
using Asp.Versioning;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.PriceLists.Commands;
using BranoRel.Application.Features.PriceLists.Dtos;
using BranoRel.Application.Features.PriceLists.Queries;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

[ApiVersion("1.0")]
[Authorize]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/pricelists")]
public class PriceListsController : BaseApiController
{
    [HttpGet]
    [HasPermission("Inventory.View")]
    public async Task<ActionResult<List<PriceListDto>>> GetPriceLists(Guid companyId, CancellationToken ct)
    {
        var result = await Mediator.Send(new GetPriceListsQuery(companyId), ct);
        return Ok(result);
    }

    [HttpGet("matrix")]
    [HasPermission("Inventory.View")]
    public async Task<ActionResult<PriceListMatrixResponse>> GetMatrix(
        Guid companyId,
        [FromQuery] Guid? priceListId,
        CancellationToken ct)
    {
        // priceListId is optional and goes to the query unchanged, null included, so the handler
        // chooses what a missing id means.
        var result = await Mediator.Send(new GetPriceListMatrixQuery(companyId, priceListId), ct);
        return Ok(result);
    }

    [HttpPost("matrix")]
    [HasPermission("Inventory.Manage")]
    public async Task<ActionResult<PriceListDto>> SaveMatrix(
        Guid companyId,
        [FromQuery] Guid? priceListId,
        [FromBody] SavePriceListMatrixRequest request,
        CancellationToken ct)
    {
        // The save uses the same optional priceListId as the matrix read, so a client can pass the
        // id it read and send the edited matrix back.
        var result = await Mediator.Send(new SavePriceListMatrixCommand(companyId, priceListId, request), ct);
        return Ok(result);
    }

    [HttpGet("assignments")]
    [HasPermission("Inventory.View")]
    public async Task<ActionResult<List<CustomerPriceListAssignmentDto>>> GetAssignments(
        Guid companyId,
        CancellationToken ct)
    {
        var result = await Mediator.Send(new GetCustomerPriceListAssignmentsQuery(companyId), ct);
        return Ok(result);
    }

    [HttpPost("assignments")]
    [HasPermission("Inventory.Manage")]
    public async Task<ActionResult<CustomerPriceListAssignmentDto>> AssignCustomer(
        Guid companyId,
        [FromQuery] Guid? assignmentId,
        [FromBody] AssignCustomerPriceListRequest request,
        CancellationToken ct)
    {
        // One POST route serves calls with and without an assignmentId, because the command gets
        // the id as it arrives, null included.
        var result = await Mediator.Send(new AssignCustomerPriceListCommand(companyId, assignmentId, request), ct);
        return Ok(result);
    }

    [HttpPost("assignments/bulk")]
    [HasPermission("Inventory.Manage")]
    public async Task<ActionResult<int>> BulkAssign(
        Guid companyId,
        [FromBody] BulkAssignCustomerPriceListRequest request,
        CancellationToken ct)
    {
        // The int the command returns is sent back as the response body unchanged.
        var result = await Mediator.Send(new BulkAssignCustomerPriceListCommand(companyId, request), ct);
        return Ok(result);
    }

    [HttpDelete("assignments/{id:guid}")]
    [HasPermission("Inventory.Manage")]
    public async Task<ActionResult<bool>> DeleteAssignment(Guid companyId, Guid id, CancellationToken ct)
    {
        // Both the company from the route and the assignment id go to the command. A false result
        // still comes back through Ok, not as an error status.
        var result = await Mediator.Send(new DeleteCustomerPriceListAssignmentCommand(companyId, id), ct);
        return Ok(result);
    }

    [HttpGet("customers/{ledgerId:guid}/active-pricing")]
    [HasPermission("Inventory.View")]
    public async Task<ActionResult<CustomerActivePricingSlabDto?>> GetCustomerActivePricing(
        Guid companyId,
        Guid ledgerId,
        [FromQuery] DateTime? voucherDate,
        CancellationToken ct)
    {
        // voucherDate is optional and goes through as null when absent. A null result is handed to
        // Ok as it is, unlike the default-layout endpoint, which maps null to 204 itself.
        var result = await Mediator.Send(new GetCustomerActivePricingQuery(companyId, ledgerId, voucherDate), ct);
        return Ok(result);
    }
}
