/*
 * Exposes a company's service jobs over HTTP. Each action builds one query or command from the
 * route companyId, the route id and any query-string or body values, then passes it to
 * Mediator.Send with the request's cancellation token. Reading actions are marked with
 * Vouchers.View. Create, update, status and note actions are marked with Vouchers.Create, and
 * delete with Vouchers.Delete. Most actions wrap the mediator's result in 200 OK, while Delete
 * returns 204 with no body and Print returns the result as HTML. The controller keeps no state of
 * its own, so its actions can be called in any order.
 */
using Asp.Versioning;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.ServiceDesk;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

/// <summary>
/// Service Desk book — repair tickets per company: list with view filter,
/// detail print, status flow, notes. Manage = vouchers create/delete permission.
/// </summary>
[Authorize]
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/service-jobs")]
public class ServiceJobsController : BaseApiController
{
    /// <summary>
    /// The view, search, from and to filters are all optional query-string values. The controller
    /// neither checks nor defaults them, and nulls go into ListServiceJobsQuery as they are.
    /// </summary>
    [HttpGet]
    [HasPermission("Vouchers.View")]
    [ProducesResponseType(typeof(ServiceJobListDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<ServiceJobListDto>> List(
        Guid companyId,
        [FromQuery] string? view,
        [FromQuery] string? search,
        [FromQuery] DateOnly? from,
        [FromQuery] DateOnly? to,
        CancellationToken ct)
        => Ok(await Mediator.Send(new ListServiceJobsQuery(companyId, view, search, from, to), ct));

    /// <summary>
    /// The id segment must parse as a GUID for this route to match. Both companyId and id are
    /// passed together to GetServiceJobQuery.
    /// </summary>
    [HttpGet("{id:guid}")]
    [HasPermission("Vouchers.View")]
    [ProducesResponseType(typeof(ServiceJobDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<ServiceJobDto>> Get(Guid companyId, Guid id, CancellationToken ct)
        => Ok(await Mediator.Send(new GetServiceJobQuery(companyId, id), ct));

    /// <summary>
    /// Create answers 200 with the saved job rather than 201. It uses the same SaveServiceJobInput
    /// body shape as Update.
    /// </summary>
    [HttpPost]
    [HasPermission("Vouchers.Create")]
    [ProducesResponseType(typeof(ServiceJobDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<ServiceJobDto>> Create(
        Guid companyId, [FromBody] SaveServiceJobInput input, CancellationToken ct)
        => Ok(await Mediator.Send(new CreateServiceJobCommand(companyId, input), ct));

    /// <summary>
    /// The route id and the body are handed to UpdateServiceJobCommand separately, and the
    /// controller does not compare them.
    /// </summary>
    [HttpPut("{id:guid}")]
    [HasPermission("Vouchers.Create")]
    [ProducesResponseType(typeof(ServiceJobDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<ServiceJobDto>> Update(
        Guid companyId, Guid id, [FromBody] SaveServiceJobInput input, CancellationToken ct)
        => Ok(await Mediator.Send(new UpdateServiceJobCommand(companyId, id, input), ct));

    /// <summary>
    /// Status changes have their own POST instead of going through Update. A job can therefore move
    /// along its status flow with only a ChangeServiceJobStatusInput, not a full
    /// SaveServiceJobInput.
    /// </summary>
    [HttpPost("{id:guid}/status")]
    [HasPermission("Vouchers.Create")]
    [ProducesResponseType(typeof(ServiceJobDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<ServiceJobDto>> ChangeStatus(
        Guid companyId, Guid id, [FromBody] ChangeServiceJobStatusInput input, CancellationToken ct)
        => Ok(await Mediator.Send(new ChangeServiceJobStatusCommand(companyId, id, input), ct));

    /// <summary>
    /// This is the body shape for AddNote. Only its Note string is forwarded, so the record itself
    /// never reaches the mediator.
    /// </summary>
    public sealed record NoteInput(string Note);

    [HttpPost("{id:guid}/notes")]
    [HasPermission("Vouchers.Create")]
    [ProducesResponseType(typeof(ServiceJobDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<ServiceJobDto>> AddNote(
        Guid companyId, Guid id, [FromBody] NoteInput input, CancellationToken ct)
        => Ok(await Mediator.Send(new AddServiceJobNoteCommand(companyId, id, input.Note), ct));

    [HttpDelete("{id:guid}")]
    [HasPermission("Vouchers.Delete")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public async Task<IActionResult> Delete(Guid companyId, Guid id, CancellationToken ct)
    {
        // Whatever the command returns is discarded.
        await Mediator.Send(new DeleteServiceJobCommand(companyId, id), ct);
        // The client gets 204 with an empty body once Send completes without throwing.
        return NoContent();
    }

    /// <summary>Find bills by bill number.</summary>
    [HttpGet("bills")]
    [HasPermission("Vouchers.View")]
    [ProducesResponseType(typeof(IReadOnlyList<ServiceBillDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<IReadOnlyList<ServiceBillDto>>> FindBill(
        Guid companyId, [FromQuery] string number, CancellationToken ct)
        => Ok(await Mediator.Send(new FindServiceBillQuery(companyId, number), ct));

    /// <summary>Service billing setup readiness.</summary>
    [HttpGet("billing-setup")]
    [HasPermission("Vouchers.View")]
    [ProducesResponseType(typeof(ServiceBillingSetupDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<ServiceBillingSetupDto>> BillingSetup(
        Guid companyId, CancellationToken ct)
        => Ok(await Mediator.Send(new GetServiceBillingSetupQuery(companyId), ct));

    /// <summary>Standalone print — job card HTML.</summary>
    [HttpGet("{id:guid}/print")]
    [HasPermission("Vouchers.View")]
    [Produces("text/html")]
    public async Task<ContentResult> Print(Guid companyId, Guid id, CancellationToken ct)
    {
        // The mediator result is already a complete HTML string, and it becomes the response body
        // as-is without any view rendering.
        var html = await Mediator.Send(new GetServiceJobPrintQuery(companyId, id), ct);
        // The charset in the content type tells the browser to read the page as UTF-8.
        return Content(html, "text/html; charset=utf-8");
    }
}
