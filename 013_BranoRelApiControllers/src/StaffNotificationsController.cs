/*
 * Lets staff list a company's notifications and mark one or all of them as read. Each action sends
 * one mediator request built from the route values. All three actions are marked with
 * Vouchers.View, so seeing and marking need the same permission. Both marking actions return 204
 * with no body.
 */
using Asp.Versioning;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.Notifications;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

/// <summary>
/// Company-scoped staff notifications: list, mark one or all as read.
/// Vouchers.View = see.
/// </summary>
[Authorize]
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/staff-notifications")]
public class StaffNotificationsController : BaseApiController
{
    [HttpGet]
    [HasPermission("Vouchers.View")]
    [ProducesResponseType(typeof(StaffNotificationsDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<StaffNotificationsDto>> Get(Guid companyId, CancellationToken ct)
        => Ok(await Mediator.Send(new GetStaffNotificationsQuery(companyId), ct));

    /// <summary>
    /// Marks the single notification named by the route's notificationId. The companyId is also
    /// passed, so the command receives both ids.
    /// </summary>
    [HttpPut("{notificationId:guid}/read")]
    [HasPermission("Vouchers.View")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public async Task<IActionResult> MarkRead(Guid companyId, Guid notificationId, CancellationToken ct)
    {
        await Mediator.Send(new MarkStaffNotificationReadCommand(companyId, notificationId), ct);
        return NoContent();
    }

    /// <summary>
    /// The literal segment read-all cannot collide with the guid-constrained {notificationId}
    /// route, so the two PUT routes stay distinct.
    /// </summary>
    [HttpPut("read-all")]
    [HasPermission("Vouchers.View")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public async Task<IActionResult> MarkAllRead(Guid companyId, CancellationToken ct)
    {
        await Mediator.Send(new MarkAllStaffNotificationsReadCommand(companyId), ct);
        return NoContent();
    }
}
