/*
 * Exposes the company-scoped designer endpoints. Each action packs its route, query and body
 * values into a query or command, sends it through Mediator, and returns the awaited result as 200
 * OK or 204 No Content. The route's company id goes into every request, so handlers always receive
 * the company alongside any layout id. Reads, validation, formula checks and rendering need the
 * view permission, while creating, updating, deleting and changing defaults need the manage
 * permission. Get and Render turn a null result into NotFoundException, and Update rejects a body
 * whose layout id contradicts the route.
 */
using Asp.Versioning;
using BranoRel.Application.Common.Exceptions;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.Designer.Layouts;
using BranoRel.Application.Features.Designer.Registry;
using BranoRel.Persistence.Designer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

/// <summary>Backend of the reusable visual designer (parts 01-12 of the blueprint).</summary>
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/designer")]
[Authorize]
public class DesignerController : BaseApiController
{
    /// <summary>The source registry — everything every designer reads from (part 03).</summary>
    [HttpGet("registry")]
    [HasPermission(Permissions.Companies.View)]
    public async Task<ActionResult<DesignerRegistryDto>> Registry(Guid companyId, CancellationToken ct)
        => Ok(await Mediator.Send(new GetDesignerRegistryQuery(companyId), ct));

    /// <summary>Kind presets for the layout list: counts + default markers.</summary>
    [HttpGet("layout-kinds")]
    [HasPermission(Permissions.Companies.View)]
    [ProducesResponseType(typeof(List<LayoutKindSummaryDto>), 200)]
    public async Task<ActionResult<List<LayoutKindSummaryDto>>> LayoutKinds(Guid companyId, CancellationToken ct)
        => Ok(await Mediator.Send(new ListLayoutKindsQuery(companyId), ct));

    /// <summary>Mark one layout as its kind's default — or clear the marker.</summary>
    [HttpPost("{layoutId:guid}/set-default")]
    [HasPermission(Permissions.Companies.Manage)]
    public async Task<IActionResult> SetDefault(Guid companyId, Guid layoutId, [FromBody] SetLayoutDefaultsRequest request, CancellationToken ct)
    {
        // The DefaultFor list goes to the command exactly as received. The action answers 204 with
        // no body, so the resulting default markers are not sent back to the caller.
        await Mediator.Send(new SetLayoutKindDefaultCommand(companyId, layoutId, request.DefaultFor), ct);
        return NoContent();
    }

    /// <summary>Validate an expression against a scope (snippet builder / field editors).</summary>
    [HttpPost("check-formula")]
    [HasPermission(Permissions.Companies.View)]
    [ProducesResponseType(typeof(FormulaCheck), 200)]
    public async Task<ActionResult<FormulaCheck>> CheckFormula(Guid companyId, [FromBody] CheckFormulaRequest request, CancellationToken ct)
    {
        // Kind, Formula and Scope are forwarded unchanged. Whatever the check finds, the
        // FormulaCheck is returned with 200, so a bad formula shows up in the response body rather
        // than in this action's status code.
        var check = await Mediator.Send(new CheckFormulaQuery(companyId, request.Kind, request.Formula, request.Scope), ct);
        return Ok(check);
    }

    // ---- Layouts (part 02) ------------------------------------------------

    [HttpGet("layouts")]
    [HasPermission(Permissions.Companies.View)]
    public async Task<ActionResult<List<DesignerLayoutSummaryDto>>> List(Guid companyId, CancellationToken ct, [FromQuery] string? kind = null)
        => Ok(await Mediator.Send(new ListDesignerLayoutsQuery(companyId, kind), ct));

    /// <summary>
    /// Fetches the full layout detail, which is richer than the summaries returned by the list
    /// endpoint.
    /// </summary>
    [HttpGet("layouts/{layoutId:guid}")]
    [HasPermission(Permissions.Companies.View)]
    public async Task<ActionResult<DesignerLayoutDetailDto>> Get(Guid companyId, Guid layoutId, CancellationToken ct)
    {
        // A null from the query means no layout with this id was found for the company. The ??
        // throw turns that into NotFoundException, naming the DesignerLayout entity and the
        // requested id.
        var detail = await Mediator.Send(new GetDesignerLayoutQuery(companyId, layoutId), ct)
            ?? throw new NotFoundException(nameof(Domain.Designer.DesignerLayout), layoutId);
        return Ok(detail);
    }

    /// <summary>
    /// Unlike Update, this action passes request.Kind. Within this controller, a layout's kind is
    /// therefore chosen only when the layout is created.
    /// </summary>
    [HttpPost("layouts")]
    [HasPermission(Permissions.Companies.Manage)]
    public async Task<ActionResult<DesignerLayoutSummaryDto>> Create(Guid companyId, [FromBody] SaveDesignerLayoutRequest request, CancellationToken ct)
        => Ok(await Mediator.Send(new CreateDesignerLayoutCommand(companyId, request.Name, request.Kind, request.IsShared, request.LayoutJson), ct));

    [HttpPut("layouts/{layoutId:guid}")]
    [HasPermission(Permissions.Companies.Manage)]
    public async Task<ActionResult<DesignerLayoutSummaryDto>> Update(Guid companyId, Guid layoutId, [FromBody] SaveDesignerLayoutRequest request, CancellationToken ct)
    {
        // LayoutId in the body is optional. A null skips this check, but a non-null id that
        // differs from the route id is rejected before anything is sent. For example, route A with
        // body B throws BadRequestException, while body null or A goes ahead using the route id.
        if (request.LayoutId != null && request.LayoutId != layoutId)
            throw new BadRequestException("Layout id does not match the route.");
        return Ok(await Mediator.Send(new UpdateDesignerLayoutCommand(companyId, layoutId, request.Name, request.IsShared, request.LayoutJson), ct));
    }

    /// <summary>
    /// Deletes the layout and answers 204 with no body.
    /// </summary>
    [HttpDelete("layouts/{layoutId:guid}")]
    [HasPermission(Permissions.Companies.Manage)]
    public async Task<IActionResult> Delete(Guid companyId, Guid layoutId, CancellationToken ct)
    {
        await Mediator.Send(new DeleteDesignerLayoutCommand(companyId, layoutId), ct);
        return NoContent();
    }

    // ---- Validation / preview (part 07) -----------------------------------

    [HttpPost("validate")]
    [HasPermission(Permissions.Companies.View)]
    [ProducesResponseType(typeof(LayoutValidationResult), 200)]
    public async Task<ActionResult<LayoutValidationResult>> Validate(Guid companyId, [FromBody] SaveDesignerLayoutRequest request, CancellationToken ct)
        => Ok(await Mediator.Send(new ValidateDesignerLayoutQuery(companyId, request.LayoutJson), ct));

    /// <summary>Render the layout — real vouchers, explicit samples, or example labels.</summary>
    [HttpPost("render")]
    [HasPermission(Permissions.Companies.View)]
    [ProducesResponseType(typeof(DesignerRenderResult), 200)]
    public async Task<ActionResult<DesignerRenderResult>> Render(Guid companyId, [FromBody] RenderLayoutRequest request, CancellationToken ct)
    {
        // Every render input goes to the query as received, including a null LayoutId when only
        // LayoutJson is supplied. A null result becomes NotFoundException carrying
        // request.LayoutId, which may itself be null in that case.
        var result = await Mediator.Send(new RenderDesignerLayoutQuery(companyId, request.LayoutId, request.LayoutJson, request.Kind, request.VoucherIds, request.Labels, request.SampleCount), ct)
            ?? throw new NotFoundException(nameof(Domain.Designer.DesignerLayout), request.LayoutId);
        return Ok(result);
    }
}

/// <summary>
/// Body for set-default. Its single DefaultFor list is handed to SetLayoutKindDefaultCommand
/// unchanged.
/// </summary>
public record SetLayoutDefaultsRequest(IReadOnlyList<string> DefaultFor);

/// <summary>
/// Body for check-formula. All three strings are positional record members with no defaults, and
/// they reach CheckFormulaQuery in the same order, after companyId.
/// </summary>
public record CheckFormulaRequest(string Kind, string Formula, string Scope);

/// <summary>Preview render: real vouchers win, then explicit samples, then example labels (part 07).</summary>
public record RenderLayoutRequest(
    Guid? LayoutId,
    string? LayoutJson,
    string Kind,
    IReadOnlyList<Guid>? VoucherIds,
    IReadOnlyList<DesignerLabelRequest>? Labels,
    int? SampleCount);
