/*
 * Exposes the bank reconciliation endpoints for one company, whose id comes from the route. Each
 * action packs its route, query and body values into a query or command, sends it through the
 * inherited Mediator, and returns the handler's result with 200, or 204 for actions that return
 * nothing. Reading actions need Vouchers.View and changing actions need Vouchers.Alter. No state
 * is kept between calls, and the endpoints can be called in any order.
 */
using Asp.Versioning;
using BranoRel.Application.Features.BankReconciliation;
using BranoRel.Application.Common.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

/// <summary>Payment vs bank statement reconciliation.</summary>
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/bank-reconciliation")]
[Authorize]
public class BankReconciliationController : BaseApiController
{
    /// <summary>
    /// Both filter and search are optional query strings and reach the query unchanged, null
    /// included, so the handler decides how to read them.
    /// </summary>
    [HttpGet("payments")]
    [HasPermission("Vouchers.View")]
    [ProducesResponseType(typeof(ReconPaymentsResultDto), 200)]
    public async Task<ActionResult<ReconPaymentsResultDto>> GetPayments(
        Guid companyId, [FromQuery] string? filter, [FromQuery] string? search, CancellationToken ct)
    {
        var result = await Mediator.Send(new GetReconPaymentsQuery(companyId, filter, search), ct);
        return Ok(result);
    }

    /// <summary>
    /// Statement lines can be narrowed by an optional status and search string, passed on as given.
    /// </summary>
    [HttpGet("lines")]
    [HasPermission("Vouchers.View")]
    [ProducesResponseType(typeof(IReadOnlyList<StatementLineDto>), 200)]
    public async Task<ActionResult<IReadOnlyList<StatementLineDto>>> GetLines(
        Guid companyId, [FromQuery] string? status, [FromQuery] string? search, CancellationToken ct)
    {
        var result = await Mediator.Send(new GetBankLinesQuery(companyId, status, search), ct);
        return Ok(result);
    }

    /// <summary>
    /// Lists the bank ledger options for the company, using only the company id from the route.
    /// </summary>
    [HttpGet("bank-ledgers")]
    [HasPermission("Vouchers.View")]
    [ProducesResponseType(typeof(IReadOnlyList<BankLedgerOptionDto>), 200)]
    public async Task<ActionResult<IReadOnlyList<BankLedgerOptionDto>>> GetBankLedgers(Guid companyId, CancellationToken ct)
    {
        var result = await Mediator.Send(new GetBankLedgerOptionsQuery(companyId), ct);
        return Ok(result);
    }

    [HttpPost("import")]
    [HasPermission("Vouchers.Alter")]
    [ProducesResponseType(typeof(ImportBankStatementResult), 200)]
    public async Task<ActionResult<ImportBankStatementResult>> Import(
        Guid companyId, [FromBody] ImportBankStatementRequest request, CancellationToken ct)
    {
        // Missing Lines in the body are replaced by an empty collection, so the command never
        // receives null lines.
        var result = await Mediator.Send(
            new ImportBankStatementCommand(companyId, request.FileName, request.Lines ?? [], request.BankLedgerId),
            ct);
        return Ok(result);
    }

    /// <summary>
    /// The body is optional, so a call with no body sends a null BankLedgerId to the command.
    /// </summary>
    [HttpPost("auto-match")]
    [HasPermission("Vouchers.Alter")]
    [ProducesResponseType(typeof(int), 200)]
    public async Task<ActionResult<int>> AutoMatch(
        Guid companyId, [FromBody] AutoMatchRequest? request, CancellationToken ct)
    {
        // The int returned by the command goes back unchanged as the response body.
        var matched = await Mediator.Send(new AutoMatchPaymentsCommand(companyId, request?.BankLedgerId), ct);
        return Ok(matched);
    }

    /// <summary>Marks a payment as credited, optionally linking a statement line.</summary>
    [HttpPost("payments/{paymentId:guid}/credited")]
    [HasPermission("Vouchers.Alter")]
    [ProducesResponseType(204)]
    public async Task<IActionResult> MarkCredited(
        Guid companyId, Guid paymentId, [FromBody] MarkCreditedRequest? request, CancellationToken ct)
    {
        // With no body, the statement line, ledger and note are all null, so the payment is marked
        // credited without any of them.
        await Mediator.Send(new MarkPaymentCreditedCommand(
            companyId, paymentId, request?.StatementLineId, request?.BankLedgerId, request?.Note), ct);
        return NoContent();
    }

    /// <summary>Marks a payment as not credited.</summary>
    [HttpPost("payments/{paymentId:guid}/not-credited")]
    [HasPermission("Vouchers.Alter")]
    [ProducesResponseType(204)]
    public async Task<IActionResult> MarkNotCredited(
        Guid companyId, Guid paymentId, [FromBody] MarkNotCreditedRequest? request, CancellationToken ct)
    {
        // Reason becomes null when the body is absent.
        await Mediator.Send(new MarkPaymentNotCreditedCommand(companyId, paymentId, request?.Reason), ct);
        return NoContent();
    }

    [HttpPost("lines/{lineId:guid}/ignore")]
    [HasPermission("Vouchers.Alter")]
    [ProducesResponseType(204)]
    public async Task<IActionResult> IgnoreLine(Guid companyId, Guid lineId, CancellationToken ct)
    {
        // Ignore and restore send the same command and differ only in the flag, true here.
        await Mediator.Send(new SetBankLineIgnoredCommand(companyId, lineId, true), ct);
        return NoContent();
    }

    [HttpPost("lines/{lineId:guid}/restore")]
    [HasPermission("Vouchers.Alter")]
    [ProducesResponseType(204)]
    public async Task<IActionResult> RestoreLine(Guid companyId, Guid lineId, CancellationToken ct)
    {
        // The flag is false here, which sets the line back to not ignored.
        await Mediator.Send(new SetBankLineIgnoredCommand(companyId, lineId, false), ct);
        return NoContent();
    }
}
