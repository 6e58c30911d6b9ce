/*
 * Handles a company's master settings and its invoice print templates: reading and replacing
 * settings; listing, creating, updating and deleting templates; choosing default templates; and
 * reading or saving document assignments. Every action hands its work to Mediator. The controller
 * only checks that route ids equal those in the bound body or query, and builds the
 * default-template command from the request body. SetDefaultByTemplateCode differs: it looks the
 * route code up in DocumentTypeCatalog and uses its group to overwrite the body's flags before
 * sending the same command type as SetDefaultInvoicePrintTemplate.
 */
using BranoRel.Api.Controllers;
using BranoRel.Application.Common.Exceptions;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.Masters.Commands;
using BranoRel.Application.Features.Masters.Dtos;
using BranoRel.Application.Features.Masters.Queries;
using BranoRel.Application.Features.Masters.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Asp.Versioning;

namespace BranoRel.Api.Controllers;

/// <summary>GET/PUT master setup (theme, features, localization).</summary>
[ApiController]
[Asp.Versioning.ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}")]
[Authorize]
public sealed class MasterSettingsController : BaseApiController
{
    /// <summary>
    /// Reads settings by the route companyId alone and returns the handler's result as 200.
    /// </summary>
    [HttpGet("settings")]
    [ProducesResponseType(typeof(MasterSettingsDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<ActionResult<MasterSettingsDto>> Get(Guid companyId, CancellationToken cancellationToken) =>
        Ok(await Mediator.Send(new GetMasterSettingsQuery(companyId), cancellationToken));

    [HttpPut("settings")]
    [HasPermission("Masters.Manage")]
    [ProducesResponseType(typeof(MasterSettingsDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<ActionResult<MasterSettingsDto>> Update(
        Guid companyId,
        UpdateMasterSettingsCommand command,
        CancellationToken cancellationToken)
    {
        // The body's CompanyId must equal the route value, so one company's settings cannot be
        // updated through another company's URL.
        if (companyId != command.CompanyId)
        {
            return BadRequest("Route companyId does not match request body.");
        }

        return Ok(await Mediator.Send(command, cancellationToken));
    }

    [HttpGet("invoice-print-templates")]
    [HasPermission("Masters.View")]
    [ProducesResponseType(typeof(PagedResult<InvoicePrintTemplateDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<PagedResult<InvoicePrintTemplateDto>>> ListInvoicePrintTemplates(
        Guid companyId,
        [FromQuery] GetInvoicePrintTemplatesQuery query,
        CancellationToken cancellationToken)
    {
        // The query object is bound from the query string, so the caller must repeat companyId
        // there, and it must equal the route segment.
        if (companyId != query.CompanyId)
        {
            return BadRequest("Route companyId does not match query.");
        }

        var result = await Mediator.Send(query, cancellationToken);
        return Ok(result);
    }

    [HttpPost("invoice-print-templates")]
    [HasPermission("Masters.Manage")]
    [ProducesResponseType(typeof(InvoicePrintTemplateDto), StatusCodes.Status201Created)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    public async Task<ActionResult<InvoicePrintTemplateDto>> CreateInvoicePrintTemplate(
        Guid companyId,
        CreateInvoicePrintTemplateCommand command,
        CancellationToken cancellationToken)
    {
        if (companyId != command.CompanyId)
        {
            return BadRequest("Route companyId 與請求內容不符。");
        }

        var dto = await Mediator.Send(command, cancellationToken);
        // The Location header targets the template list for this company, since no single-template
        // GET exists.
        return CreatedAtAction(nameof(ListInvoicePrintTemplates), new { companyId }, dto);
    }

    [HttpPut("invoice-print-templates/{templateId:guid}")]
    [HasPermission("Masters.Manage")]
    [ProducesResponseType(typeof(InvoicePrintTemplateDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<ActionResult<InvoicePrintTemplateDto>> UpdateInvoicePrintTemplate(
        Guid companyId,
        Guid templateId,
        UpdateInvoicePrintTemplateCommand command,
        CancellationToken cancellationToken)
    {
        // Both route ids must match the body, so a template cannot be edited under another
        // company's or template's path.
        if (companyId != command.CompanyId || templateId != command.TemplateId)
        {
            return BadRequest("Route parameters do not match request body.");
        }

        return Ok(await Mediator.Send(command, cancellationToken));
    }

    [HttpDelete("invoice-print-templates/{templateId:guid}")]
    [HasPermission("Masters.Manage")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<IActionResult> DeleteInvoicePrintTemplate(
        Guid companyId,
        Guid templateId,
        CancellationToken cancellationToken)
    {
        // Ids come only from the route, so no match check is needed. 204 follows only if the send
        // completes.
        var command = new DeleteInvoicePrintTemplateCommand(companyId, templateId);
        await Mediator.Send(command, cancellationToken);
        return NoContent();
    }

    /// <summary>
    /// The literal segment defaults cannot satisfy the {templateId:guid} constraint, so this PUT
    /// never collides with UpdateInvoicePrintTemplate.
    /// </summary>
    [HttpPut("invoice-print-templates/defaults")]
    [HasPermission("Masters.Manage")]
    [ProducesResponseType(typeof(InvoicePrintTemplateDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<ActionResult<InvoicePrintTemplateDto>> SetDefaultInvoicePrintTemplate(
        Guid companyId,
        [FromBody] SetDefaultInvoicePrintTemplateRequest body,
        CancellationToken cancellationToken)
    {
        // Every body field is passed through unchanged, including Documents. Compare
        // SetDefaultByTemplateCode, which rewrites these flags from the document type's group.
        var command = new SetDefaultInvoicePrintTemplateCommand(
            companyId,
            body.Sales,
            body.Purchase,
            body.Pos,
            body.Receipt,
            body.Payment,
            body.Other,
            body.Documents);
        return Ok(await Mediator.Send(command, cancellationToken));
    }

    /// <summary>
    /// Takes no input beyond the route companyId, so there is nothing to cross-check.
    /// </summary>
    [HttpGet("invoice-print-templates/assignments-catalog")]
    [HasPermission("Masters.View")]
    [ProducesResponseType(typeof(IReadOnlyList<InvoicePrintAssignableDocumentDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<IReadOnlyList<InvoicePrintAssignableDocumentDto>>> ListInvoicePrintAssignmentsCatalog(
        Guid companyId,
        CancellationToken cancellationToken) =>
        Ok(await Mediator.Send(new GetInvoicePrintAssignmentsCatalogQuery(companyId), cancellationToken));

    [HttpGet("invoice-print-templates/assignments")]
    [HasPermission("Masters.View")]
    [ProducesResponseType(typeof(PagedResult<InvoicePrintAssignmentDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<PagedResult<InvoicePrintAssignmentDto>>> ListInvoicePrintAssignments(
        Guid companyId,
        [FromQuery] GetInvoicePrintAssignmentsQuery query,
        CancellationToken cancellationToken)
    {
        // The same query-string rule as ListInvoicePrintTemplates applies: the bound query's
        // CompanyId must equal the route segment.
        if (companyId != query.CompanyId)
        {
            return BadRequest("Route companyId does not match request body.");
        }

        return Ok(await Mediator.Send(query, cancellationToken));
    }

    [HttpPost("invoice-print-templates/assignments")]
    [HasPermission("Masters.Manage")]
    [ProducesResponseType(typeof(IReadOnlyList<InvoicePrintAssignmentDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<ActionResult<IReadOnlyList<InvoicePrintAssignmentDto>>> SaveInvoicePrintAssignments(
        Guid companyId,
        [FromBody] SaveInvoicePrintAssignmentsCommand command,
        CancellationToken cancellationToken)
    {
        // The whole assignment set arrives in one body. The response is 200 with the handler's
        // list, not 201.
        if (companyId != command.CompanyId)
        {
            return BadRequest("Route companyId does not match request body.");
        }

        return Ok(await Mediator.Send(command, cancellationToken));
    }

    [HttpPut("invoice-print-templates/by-code/{documentTypeCode}/default")]
    [HasPermission("Masters.Manage")]
    [ProducesResponseType(typeof(InvoicePrintTemplateDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<ActionResult<InvoicePrintTemplateDto>> SetDefaultByTemplateCode(
        Guid companyId,
        string documentTypeCode,
        [FromBody] SetDefaultInvoicePrintTemplateRequest body,
        CancellationToken cancellationToken)
    {
        // The route code is resolved through DocumentTypeCatalog, and a null result means the code
        // is unknown. In that case the action throws instead of returning BadRequest, and no
        // command is sent.
        var info = DocumentTypeCatalog.TryGetByCode(documentTypeCode);
        if (info is null)
        {
            throw new Application.Common.Exceptions.ValidationException("documentTypeCode not recognized.");
        }

        // Only the group is compared below. The flags start from the body so that the Receipt and
        // Payment branches can still see what the caller sent.
        var v = (info.Group, info.Key);
        bool s = body.Sales;
        bool p = body.Purchase;
        bool q = body.Pos;
        bool? r = body.Receipt;
        bool? pay = body.Payment;
        bool? o = body.Other;
        IReadOnlyList<string>? legacyDocs = body.Documents is { Count: > 0 } ? body.Documents : null;
        // Each branch replaces all seven values at once, and the whole right-hand tuple is
        // evaluated before any assignment, so r and pay there still hold the body's values.
        // Example: group Receipt with body Receipt true gives Sales true and Receipt true, with
        // the rest false or null. With body Receipt null or false, Sales becomes false.
        // Comparisons are case-sensitive, and any group other than the five named falls to the
        // last branch, which sets only Other.
        if (v.Group == "Sales")
        {
            (s, p, q, r, pay, o, legacyDocs) = (true, false, false, null, null, null, null);
        }
        else if (v.Group == "Purchase")
        {
            (s, p, q, r, pay, o, legacyDocs) = (false, true, false, null, null, null, null);
        }
        else if (v.Group == "Pos")
        {
            (s, p, q, r, pay, o, legacyDocs) = (false, false, true, null, null, null, null);
        }
        else if (v.Group == "Receipt")
        {
            (s, p, q, r, pay, o, legacyDocs) = (r == true, false, false, true, null, null, null);
        }
        else if (v.Group == "Payment")
        {
            (s, p, q, r, pay, o, legacyDocs) = (pay == true, false, false, null, true, null, null);
        }
        else
        {
            (s, p, q, r, pay, o, legacyDocs) = (false, false, false, null, null, true, null);
        }

        // Documents is null after every branch above, so this route never forwards a document
        // list, unlike the plain defaults PUT.
        var command = new SetDefaultInvoicePrintTemplateCommand(
            companyId,
            s,
            p,
            q,
            r,
            pay,
            o,
            legacyDocs);
        return Ok(await Mediator.Send(command, cancellationToken));
    }
}
