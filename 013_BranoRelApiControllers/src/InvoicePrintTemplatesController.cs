/*
 * Exposes a company's invoice print templates over HTTP. Each action turns the route's company id
 * (and template id where present), plus any body fields, into a query or command sent through
 * Mediator, then wraps the result in a status code. Reading is allowed with either Companies.View
 * or Vouchers.View, while create, update, delete and set-default all require Companies.Manage.
 */
using Asp.Versioning;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.Printing.Commands;
using BranoRel.Application.Features.Printing.Dtos;
using BranoRel.Application.Features.Printing.Queries;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/invoice-print-templates")]
[Authorize]
public class InvoicePrintTemplatesController : BaseApiController
{
    // Staff printing vouchers need the template read even without Companies.View.
    // Manage-only edits are unchanged.
    [HttpGet]
    [HasAnyPermission("Companies.View", "Vouchers.View")]
    [ProducesResponseType(typeof(IReadOnlyList<InvoicePrintTemplateDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<IReadOnlyList<InvoicePrintTemplateDto>>> GetAll(Guid companyId, CancellationToken ct)
    {
        var result = await Mediator.Send(new GetInvoicePrintTemplatesQuery(companyId), ct);
        return Ok(result);
    }

    [HttpPost]
    [HasPermission("Companies.Manage")]
    [ProducesResponseType(typeof(InvoicePrintTemplateDto), StatusCodes.Status201Created)]
    public async Task<ActionResult<InvoicePrintTemplateDto>> Create(
        Guid companyId, CreateInvoicePrintTemplateRequest request, CancellationToken ct)
    {
        var result = await Mediator.Send(
            new CreateInvoicePrintTemplateCommand(companyId, request.Name, request.ConfigJson), ct);
        // The Location header points at GetAll for this company, the only read action in this
        // controller. The version value fills the {version:apiVersion} route segment.
        return CreatedAtAction(nameof(GetAll), new { companyId, version = "1.0" }, result);
    }

    [HttpPut("{templateId:guid}")]
    [HasPermission("Companies.Manage")]
    [ProducesResponseType(typeof(InvoicePrintTemplateDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<InvoicePrintTemplateDto>> Update(
        Guid companyId, Guid templateId, UpdateInvoicePrintTemplateRequest request, CancellationToken ct)
    {
        // Company and template ids come from the route rather than the body, so a client cannot
        // redirect the update by editing the payload.
        var result = await Mediator.Send(
            new UpdateInvoicePrintTemplateCommand(companyId, templateId, request.Name, request.ConfigJson), ct);
        return Ok(result);
    }

    [HttpDelete("{templateId:guid}")]
    [HasPermission("Companies.Manage")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public async Task<IActionResult> Delete(Guid companyId, Guid templateId, CancellationToken ct)
    {
        await Mediator.Send(new DeleteInvoicePrintTemplateCommand(companyId, templateId), ct);
        return NoContent();
    }

    [HttpPost("{templateId:guid}/set-default")]
    [HasPermission("Companies.Manage")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public async Task<IActionResult> SetDefault(
        Guid companyId, Guid templateId, SetDefaultInvoicePrintTemplateRequest request, CancellationToken ct)
    {
        // The seven request flags are passed positionally in this order. Reordering either the
        // request or the command parameters would silently swap which flag sets which default.
        await Mediator.Send(
            new SetDefaultInvoicePrintTemplateCommand(companyId, templateId,
                request.Sales, request.Purchase, request.Pos, request.Receipt,
                request.Payment, request.Other, request.Documents), ct);
        return NoContent();
    }
}

/// <summary>
/// These body shapes carry no ids; the actions take companyId and templateId from the route.
/// </summary>
public record CreateInvoicePrintTemplateRequest(string Name, string ConfigJson);
public record UpdateInvoicePrintTemplateRequest(string Name, string ConfigJson);
