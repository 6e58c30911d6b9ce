/*
 * Exposes company-scoped HTTP endpoints for listing, creating, updating, deleting, marking default
 * and resetting message templates. Each action puts its route values and body into a query or
 * command, sends it through Mediator and turns the result into a status code. Reading needs
 * Companies.View or Vouchers.View, and every change needs Companies.Manage. Create and Update send
 * "all" for a channel or voucher category that arrives as null.
 */
using Asp.Versioning;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.Notifications.Commands;
using BranoRel.Application.Features.Notifications.Dtos;
using BranoRel.Application.Features.Notifications.Queries;

namespace BranoRel.Api.Controllers;

/// <summary>Manage menu – message templates for voucher share (WhatsApp/Email/SMS).</summary>
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/message-templates")]
[Authorize]
public class MessageTemplatesController : BaseApiController
{
    /// <summary>Get all message templates for company.</summary>
    [HttpGet]
    [HasAnyPermission("Companies.View", "Vouchers.View")]
    [ProducesResponseType(typeof(IReadOnlyList<MessageTemplateDto>), 200)]
    public async Task<ActionResult<IReadOnlyList<MessageTemplateDto>>> GetAll(Guid companyId, CancellationToken ct)
    {
        var result = await Mediator.Send(new GetMessageTemplatesQuery(companyId), ct);
        return Ok(result);
    }

    /// <summary>Create a new message template.</summary>
    [HttpPost]
    [HasPermission("Companies.Manage")]
    [ProducesResponseType(typeof(MessageTemplateDto), 201)]
    public async Task<ActionResult<MessageTemplateDto>> Create(Guid companyId, [FromBody] CreateMessageTemplateRequest request, CancellationToken ct)
    {
        // A body that leaves out Channel or VoucherCategory binds them as null, and the handler
        // then receives "all". For example, {"name":"A","templateText":"Hi"} creates a template
        // with channel "all", category "all" and IsDefault false.
        var result = await Mediator.Send(new CreateMessageTemplateCommand(
            companyId,
            request.Name,
            request.Channel ?? "all",
            request.VoucherCategory ?? "all",
            request.TemplateText,
            request.IsDefault), ct);
        // The Location header points at GetAll, the company's whole list, because this controller
        // has no action that returns one template. The version value is supplied because the route
        // contains {version:apiVersion}, which must be filled in to build that URL.
        return CreatedAtAction(nameof(GetAll), new { companyId, version = "1.0" }, result);
    }

    /// <summary>Update a template.</summary>
    [HttpPut("{templateId:guid}")]
    [HasPermission("Companies.Manage")]
    [ProducesResponseType(typeof(MessageTemplateDto), 200)]
    public async Task<ActionResult<MessageTemplateDto>> Update(Guid companyId, Guid templateId, [FromBody] UpdateMessageTemplateRequest request, CancellationToken ct)
    {
        // The null channel and category fall back to "all" just as in Create. The route's
        // templateId selects the template and companyId scopes it to the company.
        var result = await Mediator.Send(new UpdateMessageTemplateCommand(
            companyId,
            templateId,
            request.Name,
            request.Channel ?? "all",
            request.VoucherCategory ?? "all",
            request.TemplateText,
            request.IsDefault), ct);
        return Ok(result);
    }

    /// <summary>Delete a template.</summary>
    [HttpDelete("{templateId:guid}")]
    [HasPermission("Companies.Manage")]
    [ProducesResponseType(204)]
    public async Task<IActionResult> Delete(Guid companyId, Guid templateId, CancellationToken ct)
    {
        // The response is always 204 with no body.
        await Mediator.Send(new DeleteMessageTemplateCommand(companyId, templateId), ct);
        return NoContent();
    }

    /// <summary>Set a template as default for its channel+category.</summary>
    [HttpPost("{templateId:guid}/set-default")]
    [HasPermission("Companies.Manage")]
    [ProducesResponseType(204)]
    public async Task<IActionResult> SetDefault(Guid companyId, Guid templateId, [FromBody] SetDefaultMessageTemplateRequest request, CancellationToken ct)
    {
        // When the body leaves IsDefault out, the record default makes it true, so posting {}
        // marks the template as default. An explicit false is sent to the command as false.
        await Mediator.Send(new SetDefaultMessageTemplateCommand(companyId, templateId, request.IsDefault), ct);
        return NoContent();
    }

    /// <summary>Reset default templates to the built-in set.</summary>
    [HttpPost("reset-defaults")]
    [HasPermission("Companies.Manage")]
    [ProducesResponseType(typeof(IReadOnlyList<MessageTemplateDto>), 200)]
    public async Task<ActionResult<IReadOnlyList<MessageTemplateDto>>> ResetDefaults(Guid companyId, CancellationToken ct)
    {
        // Sends the resulting template list back with 200.
        var result = await Mediator.Send(new ResetDefaultMessageTemplatesCommand(companyId), ct);
        return Ok(result);
    }
}

/// <summary>
/// IsDefault is false when the JSON body leaves it out.
/// </summary>
public record CreateMessageTemplateRequest(string Name, string Channel, string VoucherCategory, string TemplateText, bool IsDefault = false);
public record UpdateMessageTemplateRequest(string Name, string Channel, string VoucherCategory, string TemplateText, bool IsDefault = false);
/// <summary>
/// Unlike the create and update bodies, IsDefault here defaults to true.
/// </summary>
public record SetDefaultMessageTemplateRequest(bool IsDefault = true);
