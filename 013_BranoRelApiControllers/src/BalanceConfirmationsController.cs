/*
 * Lists, records and deletes balance confirmations for one company, taking the company id from the
 * route and requiring the "InternalStaff" policy on every action plus a per-action permission
 * attribute. Each action sends a command or query through the mediator; the list query is capped
 * at 200 items and can be narrowed to one ledger through the optional ledgerId query value.
 */
using Asp.Versioning;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.BalanceConfirmations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/balance-confirmations")]
[Authorize(Policy = "InternalStaff")]
public class BalanceConfirmationsController : BaseApiController
{
    /// <summary>List recorded balance confirmations for the company (optionally one ledger).</summary>
    [HttpGet]
    [HasAnyPermission("Ledgers.View", "Reports.View")]
    [ProducesResponseType(typeof(IReadOnlyList<BalanceConfirmationDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<IReadOnlyList<BalanceConfirmationDto>>> GetAll(
        Guid companyId, [FromQuery] Guid? ledgerId, CancellationToken ct)
        => Ok(await Mediator.Send(new GetBalanceConfirmationsQuery(companyId, ledgerId, 200), ct));

    /// <summary>Record a party's balance confirmation and its resolution.</summary>
    [HttpPost]
    [HasAnyPermission("Ledgers.Manage", "Vouchers.Create")]
    [ProducesResponseType(typeof(BalanceConfirmationDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<BalanceConfirmationDto>> Record(
        Guid companyId, RecordBalanceConfirmationCommand command, CancellationToken ct)
    {
        // The command carries its own CompanyId, so a body naming a different company than the
        // route is answered with 400 instead of being sent.
        if (companyId != command.CompanyId)
            return BadRequest("Route companyId does not match request body.");
        return Ok(await Mediator.Send(command, ct));
    }

    [HttpDelete("{confirmationId:guid}")]
    [HasPermission("Ledgers.Manage")]
    public async Task<IActionResult> Delete(Guid companyId, Guid confirmationId, CancellationToken ct)
    {
        // The command is built from route values only, with no body; success is answered with 204
        // and no content.
        await Mediator.Send(new DeleteBalanceConfirmationCommand(companyId, confirmationId), ct);
        return NoContent();
    }
}
