/*
 * Serves the company-scoped print layout designer endpoints. Listing, reading, the field catalog,
 * templates, formula checks and rendering accept any one of three view permissions, while create,
 * update, delete and setting defaults need Companies.Manage. Each action maps route, query and
 * body values into one request and sends it through Mediator. Create and Update share
 * SavePrintLayoutCommand: Create passes no layout id and a false replace flag, while Update passes
 * the route id and the client's flag. Optional body fields get their fallbacks here before
 * dispatch: IsActive becomes true, Replace false, DefaultFor an empty array and SampleCount 1.
 */
using Asp.Versioning;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.Designer.Layouts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

[ApiVersion("1.0")]
[Authorize]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/print-layouts")]
public class PrintLayoutsController : BaseApiController
{
    [HttpGet]
    [HasAnyPermission("Companies.View", "Vouchers.View", "BarcodePrinting.View")]
    [ProducesResponseType(typeof(IReadOnlyList<PrintLayoutSummaryDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<IReadOnlyList<PrintLayoutSummaryDto>>> GetAll(
        Guid companyId, [FromQuery] string? kind, CancellationToken ct)
    {
        // kind is an optional filter and goes to the query as null when absent.
        var result = await Mediator.Send(new GetPrintLayoutsQuery(companyId, kind), ct);
        return Ok(result);
    }

    [HttpGet("{layoutId:guid}")]
    [HasAnyPermission("Companies.View", "Vouchers.View", "BarcodePrinting.View")]
    [ProducesResponseType(typeof(PrintLayoutDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<PrintLayoutDto>> Get(Guid companyId, Guid layoutId, CancellationToken ct)
    {
        var result = await Mediator.Send(new GetPrintLayoutQuery(companyId, layoutId), ct);
        return Ok(result);
    }

    [HttpGet("default")]
    [HasAnyPermission("Companies.View", "Vouchers.View", "BarcodePrinting.View")]
    [ProducesResponseType(typeof(PrintLayoutSummaryDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public async Task<IActionResult> GetDefault(
        Guid companyId, [FromQuery(Name = "for")] string? forWhat, CancellationToken ct)
    {
        // The query key is "for", bound to forWhat because "for" is a C# keyword.
        var result = await Mediator.Send(new GetDefaultPrintLayoutQuery(companyId, forWhat), ct);
        // When no default layout is found, a null result becomes 204 No Content instead of a 200
        // with an empty body.
        return result == null ? NoContent() : Ok(result);
    }

    /// <summary>Designer catalog: every field available for a layout of <paramref name="kind"/>.</summary>
    [HttpGet("catalog")]
    [HasAnyPermission("Companies.View", "Vouchers.View", "BarcodePrinting.View")]
    [ProducesResponseType(typeof(DesignerCatalogDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<DesignerCatalogDto>> Catalog(
        Guid companyId, [FromQuery] string kind, CancellationToken ct)
    {
        // companyId is bound from the route but not passed on, so the catalog depends only on
        // kind.
        var result = await Mediator.Send(new GetDesignerCatalogQuery(kind), ct);
        return Ok(result);
    }

    [HttpGet("templates")]
    [HasAnyPermission("Companies.View", "Vouchers.View", "BarcodePrinting.View")]
    [ProducesResponseType(typeof(IReadOnlyList<PrintLayoutTemplateDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<IReadOnlyList<PrintLayoutTemplateDto>>> Templates(Guid companyId, CancellationToken ct)
    {
        // The templates query takes no arguments, so every company gets the same list.
        var result = await Mediator.Send(new GetPrintLayoutTemplatesQuery(), ct);
        return Ok(result);
    }

    [HttpPost("check-formula")]
    [HasAnyPermission("Companies.View", "Vouchers.View", "BarcodePrinting.View")]
    [ProducesResponseType(typeof(DesignerFormulaCheckDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<DesignerFormulaCheckDto>> CheckFormula(
        Guid companyId, CheckFormulaRequest request, CancellationToken ct)
    {
        // companyId is not forwarded, so the check depends only on the kind, formula and scope in
        // the body.
        var result = await Mediator.Send(
            new CheckDesignerFormulaQuery(request.Kind, request.Formula, request.Scope), ct);
        return Ok(result);
    }

    [HttpPost]
    [HasPermission("Companies.Manage")]
    [ProducesResponseType(typeof(PrintLayoutDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<PrintLayoutDto>> Create(
        Guid companyId, SavePrintLayoutRequest request, CancellationToken ct)
    {
        // A null layout id with the replace flag fixed at false marks this as a new layout, and
        // any Replace value in the body is ignored. For example, a body without IsActive saves the
        // layout as active.
        var result = await Mediator.Send(
            new SavePrintLayoutCommand(companyId, null, request.Name, request.Kind, request.LayoutJson, request.IsActive ?? true, false), ct);
        return Ok(result);
    }

    [HttpPut("{layoutId:guid}")]
    [HasPermission("Companies.Manage")]
    [ProducesResponseType(typeof(PrintLayoutDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<PrintLayoutDto>> Update(
        Guid companyId, Guid layoutId, SavePrintLayoutRequest request, CancellationToken ct)
    {
        // The route layoutId picks the layout to overwrite. Replace is false unless the client
        // sends true, and IsActive falls back to true as in Create.
        var result = await Mediator.Send(
            new SavePrintLayoutCommand(
                companyId, layoutId, request.Name, request.Kind, request.LayoutJson, request.IsActive ?? true,
                request.Replace ?? false), ct);
        return Ok(result);
    }

    [HttpDelete("{layoutId:guid}")]
    [HasPermission("Companies.Manage")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public async Task<IActionResult> Delete(Guid companyId, Guid layoutId, CancellationToken ct)
    {
        // Any value the command returns is dropped, and success is always reported as 204 with no
        // body.
        await Mediator.Send(new DeletePrintLayoutCommand(companyId, layoutId), ct);
        return NoContent();
    }

    [HttpPut("{layoutId:guid}/defaults")]
    [HasPermission("Companies.Manage")]
    [ProducesResponseType(typeof(PrintLayoutSummaryDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<PrintLayoutSummaryDto>> SetDefaults(
        Guid companyId, Guid layoutId, SetLayoutDefaultsRequest request, CancellationToken ct)
    {
        // A missing DefaultFor becomes an empty array, so the command never receives null. What an
        // empty list does is up to the command.
        var result = await Mediator.Send(
            new SetPrintLayoutDefaultsCommand(companyId, layoutId, request.DefaultFor ?? Array.Empty<string>()), ct);
        return Ok(result);
    }

    [HttpPost("render")]
    [HasAnyPermission("Companies.View", "Vouchers.View", "BarcodePrinting.View")]
    [ProducesResponseType(typeof(PrintLayoutRenderDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<PrintLayoutRenderDto>> Render(
        Guid companyId, RenderLayoutRequest request, CancellationToken ct)
    {
        // Both the stored LayoutId and the inline LayoutJson are passed on, together with either
        // the voucher ids or the labels. SampleCount falls back to 1 when the client omits it.
        var result = await Mediator.Send(
            new RenderPrintLayoutQuery(
                companyId, request.LayoutId, request.LayoutJson, request.Kind,
                request.VoucherIds, request.Labels, request.SampleCount ?? 1), ct);
        return Ok(result);
    }
}

/// <summary>
/// Body for both Create and Update. Replace defaults to null so clients can leave it out, and only
/// Update reads it.
/// </summary>
public record SavePrintLayoutRequest(
    string Name, string Kind, string LayoutJson, bool? IsActive, bool? Replace = null);
