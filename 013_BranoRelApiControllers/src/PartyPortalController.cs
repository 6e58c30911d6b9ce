/*
 * Serves the customer-facing party portal over HTTP under api/v{version}/party. Each action turns
 * route, query-string or body values into a query or command and sends it through the inherited
 * Mediator with the request's cancellation token. It then wraps the result in a 200 response, or a
 * 204 when marking a notification read. The class attributes require an authenticated caller with
 * Party.Portal.View and apply RequirePasswordAlreadySetFilter to every action, and most actions
 * add a narrower permission for ledger, ordering or payment features. The controller holds no
 * fields and does no input checks of its own.
 */
using BranoRel.Api.Filters;
using Asp.Versioning;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.CustomerSharing;
using BranoRel.Application.Features.Loyalty.Dtos;
using BranoRel.Application.Features.Loyalty.Queries;
using BranoRel.Application.Features.Notifications.Commands;
using BranoRel.Application.Features.Notifications.Dtos;
using BranoRel.Application.Features.Notifications.Queries;
using BranoRel.Application.Features.OrderPayments;
using BranoRel.Application.Features.PartyPortal.Commands;
using BranoRel.Application.Features.PartyPortal.Dtos;
using BranoRel.Application.Features.PartyPortal.Queries;
using BranoRel.Application.Features.Payments;
using BranoRel.Application.Features.Payments.Commands;
using BranoRel.Application.Features.Payments.Dtos;
using BranoRel.Application.Features.Vouchers.Dtos;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

/// <summary>
/// Party Portal endpoints.
/// </summary>
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/party")]
[Microsoft.AspNetCore.Authorization.Authorize]
[HasPermission("Party.Portal.View")]
[Microsoft.AspNetCore.Mvc.TypeFilter(typeof(RequirePasswordAlreadySetFilter))]
public class PartyPortalController : BaseApiController
{
    /// <summary>Customer-side Portal Menu Control toggles for the logged-in party's company. Requires Party.Portal.View.</summary>
    [HttpGet("controls")]
    [ProducesResponseType(typeof(PartyPortalControlsDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<PartyPortalControlsDto>> GetControls(CancellationToken ct)
    {
        // The query takes no arguments, and the controller passes nothing from the request, not
        // even the caller's identity, so the company whose toggles are read is not chosen here.
        var result = await Mediator.Send(new GetPartyPortalControlsQuery(), ct);
        return Ok(result);
    }

    [HttpGet("dashboard")]
    [HasPermission("Party.Portal.ViewLedger")]
    [ProducesResponseType(typeof(PartyDashboardDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<PartyDashboardDto>> GetDashboard([FromQuery] Guid? ledgerId, CancellationToken ct)
    {
        // ledgerId is optional. When the query string omits it, null goes straight into the query,
        // because no default ledger is picked in this action.
        var result = await Mediator.Send(new GetPartyDashboardQuery(ledgerId), ct);
        return Ok(result);
    }

    [HttpGet("statement")]
    [HasPermission("Party.Portal.ViewLedger")]
    [ProducesResponseType(typeof(PartyStatementDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<PartyStatementDto>> GetStatement(
        [FromQuery] Guid? ledgerId,
        [FromQuery] DateOnly? fromDate,
        [FromQuery] DateOnly? toDate,
        CancellationToken ct)
    {
        // Either date bound may be absent, and the two are forwarded unchecked, so a fromDate
        // later than toDate reaches the query exactly as sent.
        var result = await Mediator.Send(new GetPartyStatementQuery(ledgerId, fromDate, toDate), ct);
        return Ok(result);
    }

    [HttpGet("outstanding-bills")]
    [HasPermission("Party.Portal.ViewLedger")]
    [ProducesResponseType(typeof(IReadOnlyList<PartyBillDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<IReadOnlyList<PartyBillDto>>> GetOutstandingBills(
        [FromQuery] Guid? ledgerId,
        CancellationToken ct)
    {
        // As with the dashboard, a missing ledgerId is forwarded as null.
        var result = await Mediator.Send(new GetPartyOutstandingBillsQuery(ledgerId), ct);
        return Ok(result);
    }

    [HttpGet("vouchers/{voucherId:guid}")]
    [HasPermission("Party.Portal.ViewLedger")]
    [ProducesResponseType(typeof(VoucherDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<VoucherDto>> GetVoucher(Guid voucherId, CancellationToken ct)
    {
        // Because of the :guid route constraint, a segment that is not a GUID does not match this
        // route and never reaches the action.
        var result = await Mediator.Send(new GetPartyVoucherByIdQuery(voucherId), ct);
        return Ok(result);
    }

    [HttpGet("order-catalog")]
    [HasPermission("Party.Portal.PlaceOrder")]
    [ProducesResponseType(typeof(IReadOnlyList<PartyOrderableItemDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<IReadOnlyList<PartyOrderableItemDto>>> GetOrderCatalog(CancellationToken ct)
    {
        var result = await Mediator.Send(new GetPartyOrderableItemsQuery(), ct);
        return Ok(result);
    }

    [HttpGet("orders")]
    [HasPermission("Party.Portal.PlaceOrder")]
    [ProducesResponseType(typeof(IReadOnlyList<PartyOrderSummaryDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<IReadOnlyList<PartyOrderSummaryDto>>> GetOrders(CancellationToken ct)
    {
        var result = await Mediator.Send(new GetPartyOrdersQuery(), ct);
        return Ok(result);
    }

    /// <summary>
    /// The voucherId here identifies the order. The same id is used by the update, payment-summary,
    /// gateway and UPI routes below.
    /// </summary>
    [HttpGet("orders/{voucherId:guid}")]
    [HasPermission("Party.Portal.PlaceOrder")]
    [ProducesResponseType(typeof(PartyOrderDetailDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<PartyOrderDetailDto>> GetOrderDetail(Guid voucherId, CancellationToken ct)
    {
        var result = await Mediator.Send(new GetPartyOrderByIdQuery(voucherId), ct);
        return Ok(result);
    }

    [HttpPost("orders")]
    [HasPermission("Party.Portal.PlaceOrder")]
    [ProducesResponseType(typeof(PartyOrderDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<PartyOrderDto>> PlaceOrder(
        [FromBody] CreatePartyOrderCommand command,
        CancellationToken ct)
    {
        // The whole command is bound from the JSON body and sent unchanged, so any property of
        // CreatePartyOrderCommand that the client sets reaches the handler.
        var result = await Mediator.Send(command, ct);
        return Ok(result);
    }

    /// <summary>Edit a party's own order.</summary>
    [HttpPut("orders/{voucherId:guid}")]
    [HasPermission("Party.Portal.PlaceOrder")]
    [ProducesResponseType(typeof(PartyOrderDetailDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<PartyOrderDetailDto>> UpdateOrder(
        Guid voucherId,
        [FromBody] UpdatePartyOrderRequest body,
        CancellationToken ct)
    {
        // The order id comes only from the route, and the body supplies the items and narration.
        // If Items is null or missing, it becomes an empty list, so the command never receives a
        // null collection. Narration is passed as given, including null.
        var result = await Mediator.Send(
            new UpdatePartyOrderCommand(voucherId, body.Items ?? new List<PartyOrderItemInput>(), body.Narration),
            ct);
        return Ok(result);
    }

    [HttpPut("favorites/{stockItemId:guid}")]
    [HasPermission("Party.Portal.PlaceOrder")]
    [ProducesResponseType(typeof(object), StatusCodes.Status200OK)]
    public async Task<IActionResult> ToggleFavoriteItem(Guid stockItemId, CancellationToken ct)
    {
        // The command's boolean is the only output, which is why the declared response type is
        // object rather than a DTO.
        bool isFavorite =
            await Mediator.Send(new ToggleFavoriteItemCommand(stockItemId), ct);
        // The result is serialised as an anonymous object, for example {"isFavorite": true} when
        // the command returns true.
        return Ok(new { isFavorite });
    }

    [HttpGet("reward-points")]
    [HasPermission("Party.Portal.ViewLedger")]
    [ProducesResponseType(typeof(PartyRewardPointsBalanceDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<PartyRewardPointsBalanceDto>> GetRewardPoints(CancellationToken ct)
    {
        var result = await Mediator.Send(new GetPartyRewardPointsBalanceQuery(), ct);
        return Ok(result);
    }

    /// <summary>
    /// Offers and notifications carry no permission attribute of their own, so only the class-wide
    /// authentication, Party.Portal.View and the password filter apply to them.
    /// </summary>
    [HttpGet("offers")]
    [ProducesResponseType(typeof(IReadOnlyList<PartyOfferDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<IReadOnlyList<PartyOfferDto>>> GetActiveOffers(CancellationToken ct)
    {
        var result = await Mediator.Send(new GetPartyActiveOffersQuery(), ct);
        return Ok(result);
    }

    [HttpGet("notifications")]
    [ProducesResponseType(typeof(PartyNotificationsDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<PartyNotificationsDto>> GetNotifications(CancellationToken ct)
    {
        var result = await Mediator.Send(new GetPartyNotificationsQuery(), ct);
        return Ok(result);
    }

    [HttpPut("notifications/{notificationId:guid}/read")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public async Task<IActionResult> MarkNotificationRead(Guid notificationId, CancellationToken ct)
    {
        // No result is read from the command, and success is a 204 with no body.
        await Mediator.Send(new MarkNotificationReadCommand(notificationId), ct);
        return NoContent();
    }

    /// <summary>Create a gateway payment intent for an outstanding bill. Requires Party.Portal.MakePayment.</summary>
    [HttpPost("payments/order")]
    [HasPermission("Party.Portal.MakePayment")]
    [ProducesResponseType(typeof(PartyPaymentOrderDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<PartyPaymentOrderDto>> CreatePaymentOrder(
        [FromBody] CreatePartyPaymentOrderCommand command,
        CancellationToken ct)
    {
        // The whole command comes from the body. VerifyPayment below takes the gateway's result
        // once the client has gone through the payment created here.
        var result = await Mediator.Send(command, ct);
        return Ok(result);
    }

    /// <summary>Verify a gateway payment result.</summary>
    [HttpPost("payments/verify")]
    [HasPermission("Party.Portal.MakePayment")]
    [ProducesResponseType(typeof(PartyPaymentVerifyResultDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<PartyPaymentVerifyResultDto>> VerifyPayment(
        [FromBody] VerifyPartyPaymentCommand command,
        CancellationToken ct)
    {
        // The gateway result is bound from the body as the complete command, and this action adds
        // no fields to it.
        var result = await Mediator.Send(command, ct);
        return Ok(result);
    }

    /// <summary>Payment summary for a party order.</summary>
    [HttpGet("orders/{voucherId:guid}/payment")]
    [HasPermission("Party.Portal.PlaceOrder")]
    [ProducesResponseType(typeof(OrderPaymentSummaryDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<OrderPaymentSummaryDto>> GetOrderPayment(Guid voucherId, CancellationToken ct)
    {
        // This endpoint is guarded by PlaceOrder, not MakePayment. Viewing an order's payment
        // summary therefore needs a different permission from the actions that create or record
        // payments.
        var result = await Mediator.Send(new GetPartyOrderPaymentQuery(voucherId), ct);
        return Ok(result);
    }

    /// <summary>Create a gateway payment intent for an amount against an order.</summary>
    [HttpPost("orders/{voucherId:guid}/payments/gateway")]
    [HasPermission("Party.Portal.MakePayment")]
    [ProducesResponseType(typeof(PartyPaymentOrderDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<PartyPaymentOrderDto>> CreateOrderGatewayPayment(
        Guid voucherId,
        [FromBody] CreateGatewayPaymentRequest request,
        CancellationToken ct)
    {
        // Only Amount is read from the request body. The order comes from the route, so the body
        // cannot point the payment at another voucher.
        var result = await Mediator.Send(new CreatePartyOrderGatewayPaymentCommand(voucherId, request.Amount), ct);
        return Ok(result);
    }

    /// <summary>Record a party UPI (bank transfer) payment for an order.</summary>
    [HttpPost("orders/{voucherId:guid}/payments/upi")]
    [HasPermission("Party.Portal.MakePayment")]
    [ProducesResponseType(typeof(OrderPaymentSummaryDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<OrderPaymentSummaryDto>> RecordOrderUpiPayment(
        Guid voucherId,
        [FromBody] RecordUpiPaymentRequest request,
        CancellationToken ct)
    {
        // Amount and Utr come from the body and the order id from the route. The response is an
        // OrderPaymentSummaryDto, the same type GET orders/{voucherId}/payment returns, so the
        // client can refresh its summary directly from it.
        var result = await Mediator.Send(new RecordPartyUpiPaymentCommand(voucherId, request.Amount, request.Utr), ct);
        return Ok(result);
    }

    /// <summary>
    /// This is the only action marked AllowPasswordResetPending, while the class applies
    /// RequirePasswordAlreadySetFilter to all actions. It adds no permission beyond
    /// Party.Portal.View.
    /// </summary>
    [HttpPost("change-password")]
    [AllowPasswordResetPending]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public async Task<IActionResult> ChangePassword(
        [FromBody] ChangePasswordRequestDto request,
        CancellationToken ct)
    {
        // The current and new passwords are forwarded together in one command, and the controller
        // compares or checks neither of them.
        var success = await Mediator.Send(
            new PartyChangePasswordCommand(request.CurrentPassword, request.NewPassword),
            ct);

        // The command's boolean is returned alongside a constant message string in an anonymous
        // object, for example {"success": true, "message": "..."}.
        return Ok(new { success, message = "Password updated successfully." });
    }
}
