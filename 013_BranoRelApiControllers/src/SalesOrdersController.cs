/*
 * Exposes a company's sales-order endpoints: a customer's active pricing slab for a voucher date,
 * an order's payment summary, and recording a staff UPI payment. Each action builds a MediatR
 * query or command from route, query and body values and returns the handler's result as 200 OK.
 */
using Asp.Versioning;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.PriceLists.Dtos;
using BranoRel.Application.Features.PriceLists.Queries;
using BranoRel.Application.Features.OrderPayments;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/sales-orders")]
[Authorize]
public class SalesOrdersController : BaseApiController
{
    [HttpGet("customers/{ledgerId:guid}/pricing")]
    [HasPermission("Vouchers.Create")]
    [ProducesResponseType(typeof(CustomerActivePricingSlabDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<CustomerActivePricingSlabDto>> GetCustomerPricing(
        Guid companyId,
        Guid ledgerId,
        [FromQuery] DateTime? voucherDate,
        CancellationToken ct)
    {
        // voucherDate stays null when the query string omits it, and that null goes into the query
        // unchanged, with no default date filled in here.
        var result = await Mediator.Send(
            new GetCustomerActivePricingQuery(companyId, ledgerId, voucherDate),
            ct);
        return Ok(result);
    }
    [HttpGet("{voucherId:guid}/payment")]
    [HasPermission("Vouchers.View")]
    [ProducesResponseType(typeof(OrderPaymentSummaryDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<OrderPaymentSummaryDto>> GetPayment(
        Guid companyId,
        Guid voucherId,
        CancellationToken ct)
        => Ok(await Mediator.Send(new GetOrderPaymentQuery(companyId, voucherId), ct));

    /// <summary>
    /// Only Amount and Utr are read from the body, while the company and voucher ids come from the
    /// route, so the posted payload cannot point the payment at a different order. The response has
    /// the same OrderPaymentSummaryDto shape that GetPayment returns.
    /// </summary>
    [HttpPost("{voucherId:guid}/payments/upi")]
    [HasPermission("Vouchers.Create")]
    [ProducesResponseType(typeof(OrderPaymentSummaryDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<OrderPaymentSummaryDto>> RecordUpiPayment(
        Guid companyId,
        Guid voucherId,
        [FromBody] RecordUpiPaymentRequest request,
        CancellationToken ct)
        => Ok(await Mediator.Send(new RecordStaffUpiPaymentCommand(companyId, voucherId, request.Amount, request.Utr), ct));
}
