/*
 * Exposes a company's entry-alert settings and an alert check over HTTP by turning each request
 * into a MediatR query or command, sent through the inherited Mediator, and returning its result
 * as 200 OK.
 */
using Asp.Versioning;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.EntryAlerts;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

/// <summary>
/// The guid route constraint keeps non-GUID company segments from matching, and Authorize requires
/// an authenticated caller before each action's own permission check.
/// </summary>
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/entry-alerts")]
[Authorize]
public class EntryAlertsController : BaseApiController
{
    [HttpGet("settings")]
    [HasPermission("Vouchers.View")]
    [ProducesResponseType(typeof(EntryAlertSettings), 200)]
    public async Task<ActionResult<EntryAlertSettings>> Get(Guid companyId, CancellationToken ct)
        => Ok(await Mediator.Send(new GetEntryAlertSettingsQuery(companyId), ct));

    /// <summary>
    /// Changing settings needs Companies.Manage, a stricter permission than reading them.
    /// </summary>
    [HttpPut("settings")]
    [HasPermission("Companies.Manage")]
    [ProducesResponseType(typeof(EntryAlertSettings), 200)]
    public async Task<ActionResult<EntryAlertSettings>> Set(Guid companyId, [FromBody] EntryAlertSettings settings, CancellationToken ct)
        => Ok(await Mediator.Send(new SetEntryAlertSettingsCommand(companyId, settings), ct));

    /// <summary>
    /// A null Lines becomes an empty list so the query never receives null; the other fields pass
    /// through unchanged, in the query's positional order.
    /// </summary>
    [HttpPost("check")]
    [HasPermission("Vouchers.View")]
    [ProducesResponseType(typeof(EntryAlertsResult), 200)]
    public async Task<ActionResult<EntryAlertsResult>> Check(Guid companyId, [FromBody] CheckRequest r, CancellationToken ct)
        => Ok(await Mediator.Send(new CheckEntryAlertsQuery(
            companyId, r.Side, r.PartyLedgerId, r.VoucherDate, r.SupplierBillNumber,
            r.BillAmount, r.Lines ?? new(), r.EditingVoucherId), ct));

    /// <summary>
    /// Request body for Check; its nullable members may be omitted by the caller.
    /// </summary>
    public sealed record CheckRequest(
        string   Side,
        Guid?    PartyLedgerId,
        DateOnly? VoucherDate,
        string?  SupplierBillNumber,
        decimal  BillAmount,
        List<EntryAlertLine>? Lines,
        Guid?    EditingVoucherId);
}
