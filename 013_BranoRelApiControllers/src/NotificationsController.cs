/*
 * Exposes a company's messaging operations over HTTP. Each action takes the company id from the
 * route, builds a mediator command or query from the body or query string, and maps the handler's
 * result to 200, 404, 403 or 401. Optional voucher and party-ledger ids arrive as strings and
 * become nullable Guids, so a malformed id is dropped rather than rejected. The class-level
 * InternalStaff policy covers most actions, and some add a permission attribute. The two webhook
 * actions are anonymous and rely on their handlers to accept or refuse the caller.
 */
using Asp.Versioning;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.Notifications;
using BranoRel.Application.Features.Notifications.Commands;
using BranoRel.Application.Features.Notifications.Queries;
using BranoRel.Application.Features.Notifications.Reminders;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/notifications")]
[Authorize(Policy = "InternalStaff")]
public class NotificationsController : BaseApiController
{
    /// <summary>
    /// The file travels inline as base64 text in JSON. The voucher and party-ledger ids stay
    /// strings here so that a bad value does not fail model binding.
    /// </summary>
    public record SendWhatsAppDocumentRequest(
        string RecipientPhone,
        string FileName,
        string ContentBase64,
        string Caption,
        string? VoucherId = null,
        string? PartyLedgerId = null);

    [HttpPost("send-whatsapp-document")]
    [RequestSizeLimit(22 * 1024 * 1024)]
    [ProducesResponseType(typeof(SendWhatsAppMessageResultDto), 200)]
    public async Task<ActionResult<SendWhatsAppMessageResultDto>> SendWhatsAppDocument(
        Guid companyId, [FromBody] SendWhatsAppDocumentRequest request, CancellationToken ct)
    {
        // Guid.TryParse returns false for null, empty or malformed text. For example, "abc" yields
        // null here and the send still goes ahead without the link.
        Guid? voucherId = Guid.TryParse(request.VoucherId, out var v) ? v : null;
        Guid? partyLedgerId = Guid.TryParse(request.PartyLedgerId, out var p) ? p : null;
        var cmd = new SendWhatsAppDocumentCommand(companyId, request.RecipientPhone, request.FileName, request.ContentBase64, request.Caption,
            voucherId, partyLedgerId);
        var result = await Mediator.Send(cmd, ct);
        return Ok(result);
    }

    /// <summary>
    /// One-click send: <c>VoucherId</c> + <c>PartyLedgerId</c> are passed on so the recipient and document can be
    /// resolved server-side. <c>RecipientPhone</c> is optional in that case.
    /// </summary>
    public record SendWhatsAppRequest(string? RecipientPhone, string Message, string? VoucherId = null, string? PartyLedgerId = null);

    [HttpPost("send-whatsapp")]
    [ProducesResponseType(typeof(SendWhatsAppMessageResultDto), 200)]
    public async Task<ActionResult<SendWhatsAppMessageResultDto>> SendWhatsApp(
        Guid companyId, [FromBody] SendWhatsAppRequest request, CancellationToken ct)
    {
        Guid? voucherId = null;
        // A blank or unparseable VoucherId leaves voucherId null, the same outcome as in the other
        // send actions.
        if (!string.IsNullOrWhiteSpace(request.VoucherId) && Guid.TryParse(request.VoucherId, out var v))
            voucherId = v;

        Guid? partyLedgerId = null;
        if (!string.IsNullOrWhiteSpace(request.PartyLedgerId) && Guid.TryParse(request.PartyLedgerId, out var p))
            partyLedgerId = p;

        // RecipientPhone is passed through even when it is null, and the handler resolves the
        // recipient from the ids in that case.
        var cmd = new SendWhatsAppMessageCommand(companyId, request.RecipientPhone, request.Message, voucherId, partyLedgerId);
        var result = await Mediator.Send(cmd, ct);
        return Ok(result);
    }

    public record TestWhatsAppRequest(string TestPhone);

    [HttpPost("test-whatsapp")]
    [ProducesResponseType(typeof(SendWhatsAppMessageResultDto), 200)]
    public async Task<ActionResult<SendWhatsAppMessageResultDto>> TestWhatsApp(
        Guid companyId, [FromBody] TestWhatsAppRequest request, CancellationToken ct)
    {
        // The only input is the test phone, so the handler must draw the rest of the configuration
        // from the company's stored settings. It reports back through the same result type as a
        // normal send.
        var cmd = new TestWhatsAppConfigurationCommand(companyId, request.TestPhone);
        var result = await Mediator.Send(cmd, ct);
        return Ok(result);
    }

    /// <summary>
    /// Sends one SMS.
    /// </summary>
    public record SendSmsRequest(string RecipientPhone, string Message, string? VoucherId = null, string? PartyLedgerId = null);

    [HttpPost("send-sms")]
    [ProducesResponseType(typeof(SendSmsMessageResultDto), 200)]
    public async Task<ActionResult<SendSmsMessageResultDto>> SendSms(
        Guid companyId, [FromBody] SendSmsRequest request, CancellationToken ct)
    {
        // Here, too, a missing or malformed id becomes null instead of causing a 400.
        Guid? voucherId = Guid.TryParse(request.VoucherId, out var v) ? v : null;
        Guid? partyLedgerId = Guid.TryParse(request.PartyLedgerId, out var p) ? p : null;
        var result = await Mediator.Send(new SendSmsMessageCommand(companyId, request.RecipientPhone, request.Message, voucherId, partyLedgerId), ct);
        return Ok(result);
    }

    #region Outstanding reminders (batch)

    /// <summary>
    /// POST is used for a read-only preview so the filter can travel as a JSON body. Preview and
    /// send both require Reports.View, so any user who can preview can also send.
    /// </summary>
    [HttpPost("outstanding-reminders/preview")]
    [HasPermission("Reports.View")]
    [ProducesResponseType(typeof(OutstandingReminderPreviewDto), 200)]
    public async Task<ActionResult<OutstandingReminderPreviewDto>> PreviewOutstandingReminders(
        Guid companyId, [FromBody] OutstandingReminderFilterDto filter, CancellationToken ct)
    {
        var result = await Mediator.Send(new PreviewOutstandingRemindersQuery(companyId, filter), ct);
        return Ok(result);
    }

    [HttpPost("outstanding-reminders/send")]
    [HasPermission("Reports.View")]
    [ProducesResponseType(typeof(SendOutstandingRemindersResultDto), 200)]
    public async Task<ActionResult<SendOutstandingRemindersResultDto>> SendOutstandingReminders(
        Guid companyId, [FromBody] SendOutstandingRemindersRequestDto request, CancellationToken ct)
    {
        // The send request is a different type from the preview filter, so any change to the
        // filter fields has to be kept in step across both DTOs.
        var result = await Mediator.Send(new SendOutstandingRemindersCommand(companyId, request), ct);
        return Ok(result);
    }

    #endregion

    [HttpGet("channels")]
    [ProducesResponseType(typeof(MessagingChannelsDto), 200)]
    public async Task<ActionResult<MessagingChannelsDto>> Channels(Guid companyId, CancellationToken ct)
    {
        // The response reports which messaging channels are available for this company, with no
        // body input.
        var result = await Mediator.Send(new GetMessagingChannelsQuery(companyId), ct);
        return Ok(result);
    }

    /// <summary>
    /// Fetch the current status of a sent WhatsApp message.
    /// </summary>
    [HttpGet("whatsapp-status/{messageId}")]
    [ProducesResponseType(typeof(WhatsAppMessageStatusDto), 200)]
    public async Task<ActionResult<WhatsAppMessageStatusDto>> GetWhatsAppStatus(
        Guid companyId, string messageId, CancellationToken ct)
    {
        var result = await Mediator.Send(new GetWhatsAppMessageStatusQuery(companyId, messageId), ct);
        // A null result from the handler, such as for an unknown message id, becomes 404 instead
        // of an empty 200.
        return result == null ? NotFound() : Ok(result);
    }

    /// <summary>
    /// Company admin view of the per-company WhatsApp delivery settings. Admin-only (<c>Companies.Manage</c>).
    /// </summary>
    [HttpGet("whatsapp-delivery-settings")]
    [HasPermission("Companies.Manage")]
    [ProducesResponseType(typeof(WhatsAppDeliverySettingsDto), 200)]
    public async Task<ActionResult<WhatsAppDeliverySettingsDto>> GetWhatsAppDeliverySettings(
        Guid companyId, CancellationToken ct)
    {
        var result = await Mediator.Send(new GetWhatsAppDeliverySettingsQuery(companyId), ct);
        // A null from the handler is reported as 404 rather than as empty settings.
        return result == null ? NotFound() : Ok(result);
    }

    /// <summary>
    /// Every field is nullable and passed to the command unchanged, so what a null means is left to
    /// the handler. The verify token and app secret stored here are what the two webhook actions
    /// are checked against.
    /// </summary>
    public record WhatsAppDeliverySettingsRequest(
        string? TextTemplateName,
        string? DocumentTemplateName,
        string? TemplateLanguage,
        string? WebhookVerifyToken,
        string? AppSecret);

    /// <summary>
    /// Replace the per-company WhatsApp delivery settings. Admin-only (<c>Companies.Manage</c>).
    /// </summary>
    [HttpPut("whatsapp-delivery-settings")]
    [HasPermission("Companies.Manage")]
    [ProducesResponseType(typeof(WhatsAppDeliverySettingsDto), 200)]
    public async Task<ActionResult<WhatsAppDeliverySettingsDto>> PutWhatsAppDeliverySettings(
        Guid companyId, [FromBody] WhatsAppDeliverySettingsRequest request, CancellationToken ct)
    {
        var result = await Mediator.Send(
            new UpdateWhatsAppDeliverySettingsCommand(
                companyId,
                request.TextTemplateName,
                request.DocumentTemplateName,
                request.TemplateLanguage,
                request.WebhookVerifyToken,
                request.AppSecret),
            ct);

        return result == null ? NotFound() : Ok(result);
    }

    /// <summary>
    /// Meta's Verify-and-Save handshake — AllowAnonymous because Meta (not the browser) calls it and can't present a JWT.
    /// </summary>
    [HttpGet("whatsapp-webhook")]
    [AllowAnonymous]
    public async Task<IActionResult> VerifyWhatsAppWebhook(
        Guid companyId,
        [FromQuery(Name = "hub.mode")] string mode,
        [FromQuery(Name = "hub.verify_token")] string token,
        [FromQuery(Name = "hub.challenge")] string challenge,
        CancellationToken ct)
    {
        // The handler returns the string to echo back on success and null when the mode or token
        // does not match.
        var echo = await Mediator.Send(
            new VerifyWhatsAppWebhookQuery(companyId, mode, token, challenge), ct);

        // Content with text/plain returns the challenge as raw text. Ok(echo) would wrap it in
        // JSON quotes, and the echo would no longer match what the caller sent.
        return echo != null ? Content(echo, "text/plain") : StatusCode(403);
    }

    /// <summary>
    /// Meta's inbound status-update endpoint for this company's WABA. Returns 200 when the payload is accepted and
    /// 401 otherwise. Meta never has a JWT, so the raw body and the <c>X-Hub-Signature-256</c> header are passed on
    /// for the authenticity check.
    /// </summary>
    [HttpPost("whatsapp-webhook")]
    [AllowAnonymous]
    [RequestSizeLimit(1 * 1024 * 1024)]
    public async Task<IActionResult> ReceiveWhatsAppWebhook(Guid companyId, CancellationToken ct)
    {
        // Buffering lets the body be read here and then rewound, instead of being consumed by this
        // single forward read.
        Request.EnableBuffering();
        string rawBody;
        // leaveOpen keeps Request.Body usable after the reader is disposed at the end of the
        // block.
        using (var reader = new StreamReader(Request.Body, System.Text.Encoding.UTF8, leaveOpen: true))
        {
            // The exact text as received is kept, because the signature covers the original
            // payload, and a deserialised and reserialised body could differ from it.
            rawBody = await reader.ReadToEndAsync(ct);
        }
        // Rewinding to 0 lets any later reader see the body from the start.
        Request.Body.Position = 0;

        // FirstOrDefault yields null when the header is absent, and the handler receives that null
        // rather than an exception happening here.
        var signatureHeader = Request.Headers["X-Hub-Signature-256"].FirstOrDefault();
        var accepted = await Mediator.Send(
            new ReceiveWhatsAppWebhookCommand(companyId, rawBody, signatureHeader), ct);

        // Any refusal from the handler, such as a bad signature, comes back as 401, with no detail
        // in the body.
        return accepted ? Ok() : Unauthorized();
    }
}
