/*
 * Exposes two company-scoped payment endpoints that delegate to the mediator: an anonymous webhook
 * receiver that hands the raw body and signature header to a command and turns its boolean result
 * into 200 or 401, and an authorized voucher auto-print signal lookup.
 */
using Asp.Versioning;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.Payments.Commands;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using BranoRel.Application.Features.Payments.Dtos;

namespace BranoRel.Api.Controllers;

/// <summary>
/// Payment endpoints.
/// </summary>
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/payments")]
public class PaymentsController : BaseApiController
{
    [HttpPost("webhook")]
    [AllowAnonymous]
    public async Task<IActionResult> Webhook(Guid companyId, CancellationToken ct)
    {
        // Buffering makes the request stream seekable, so reading the raw text here does not leave
        // it consumed for anything later in the pipeline.
        Request.EnableBuffering();

        string body;
        // leaveOpen keeps Request.Body usable after the reader is disposed.
        using (var reader = new StreamReader(Request.Body, System.Text.Encoding.UTF8, leaveOpen: true))
        {
            body = await reader.ReadToEndAsync(ct);
        }

        // Rewind so any later reader sees the whole body again.
        Request.Body.Position = 0;

        // Null when the header is absent; only the first value counts if repeated.
        var signature = Request.Headers["X-Webhook-Signature"].FirstOrDefault();
        var accepted = await Mediator.Send(new ReceivePaymentWebhookCommand(companyId, body, signature), ct);

        // A rejected webhook yields 401 rather than a validation error.
        return accepted ? Ok() : Unauthorized();
    }

    /// <summary>
    /// Atomically claims the pending auto-print signal for a voucher.
    /// Returns printNow=true only for the first caller; others get false.
    /// </summary>
    [HttpGet("vouchers/{voucherId:guid}/auto-print-signal")]
    [Authorize]
    [HasPermission("Vouchers.View")]
    [ProducesResponseType(typeof(AutoPrintSignalDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<AutoPrintSignalDto>> AutoPrintSignal(
        Guid companyId, Guid voucherId, CancellationToken ct)
    {
        var signal = await Mediator.Send(new ConsumeAutoPrintSignalCommand(companyId, voucherId), ct);
        return Ok(signal);
    }
}
