/*
 * Exposes a company's quotation records over HTTP. Each action builds one MediatR query or command
 * from the route's company id, any other route or query values and the JSON body. It sends that
 * through the Mediator it inherits and returns the handler's answer with 200, except the delete
 * (204) and a details lookup that finds nothing (404). The controller keeps no state and checks
 * nothing beyond routing, the [Authorize] attribute and each action's permission. Reads need
 * Vouchers.View, saves of settings, terms and first details need Vouchers.Create, and changes to
 * existing details need Vouchers.Alter.
 */
using Asp.Versioning;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.Vouchers.Quotations;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

/// <summary>
/// Quotations / proforma invoices: the pricing details, defaults and terms templates kept beside a
/// Sales Order voucher (the voucher itself is saved and converted through the vouchers routes).
/// </summary>
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/quotations")]
[Authorize]
public class QuotationsController : BaseApiController
{
    /// <summary>
    /// Either date may be left out of the query string and then reaches the query as null; what an
    /// open bound means is up to the handler.
    /// </summary>
    [HttpGet]
    [HasPermission("Vouchers.View")]
    public async Task<ActionResult<IReadOnlyList<QuotationListItemDto>>> GetAll(
        Guid companyId, [FromQuery] DateOnly? fromDate, [FromQuery] DateOnly? toDate, CancellationToken ct)
        => Ok(await Mediator.Send(new GetQuotationsQuery(companyId, fromDate, toDate), ct));

    [HttpGet("settings")]
    [HasPermission("Vouchers.View")]
    public async Task<ActionResult<QuotationSettingsDto>> GetSettings(Guid companyId, CancellationToken ct)
        => Ok(await Mediator.Send(new GetQuotationSettingsQuery(companyId), ct));

    /// <summary>
    /// The route carries only the company id, so the whole settings body is saved against that
    /// company and the saved settings come back in the answer.
    /// </summary>
    [HttpPut("settings")]
    [HasPermission("Vouchers.Create")]
    public async Task<ActionResult<QuotationSettingsDto>> SaveSettings(
        Guid companyId, SaveQuotationSettingsRequest request, CancellationToken ct)
        => Ok(await Mediator.Send(new SaveQuotationSettingsCommand(companyId, request), ct));

    [HttpGet("terms")]
    [HasPermission("Vouchers.View")]
    public async Task<ActionResult<IReadOnlyList<QuotationTermTemplateDto>>> GetTerms(Guid companyId, CancellationToken ct)
        => Ok(await Mediator.Send(new GetQuotationTermTemplatesQuery(companyId), ct));

    /// <summary>
    /// Create and update send the same command: a null template id here marks a new template, while
    /// UpdateTerms passes the id from its route.
    /// </summary>
    [HttpPost("terms")]
    [HasPermission("Vouchers.Create")]
    public async Task<ActionResult<QuotationTermTemplateDto>> CreateTerms(
        Guid companyId, SaveQuotationTermTemplateRequest request, CancellationToken ct)
        => Ok(await Mediator.Send(new SaveQuotationTermTemplateCommand(companyId, null, request), ct));

    [HttpPut("terms/{templateId:guid}")]
    [HasPermission("Vouchers.Create")]
    public async Task<ActionResult<QuotationTermTemplateDto>> UpdateTerms(
        Guid companyId, Guid templateId, SaveQuotationTermTemplateRequest request, CancellationToken ct)
        => Ok(await Mediator.Send(new SaveQuotationTermTemplateCommand(companyId, templateId, request), ct));

    [HttpDelete("terms/{templateId:guid}")]
    [HasPermission("Vouchers.Create")]
    public async Task<IActionResult> DeleteTerms(Guid companyId, Guid templateId, CancellationToken ct)
    {
        await Mediator.Send(new DeleteQuotationTermTemplateCommand(companyId, templateId), ct);
        // A delete has nothing to return, so the action answers 204 with no body once the command
        // has been sent.
        return NoContent();
    }

    /// <summary>
    /// This is a POST although it only reads, because the list of stock item ids travels in the
    /// JSON body rather than the query string. Any CustomerLedgerId in the body is ignored here;
    /// only last-sales passes it on.
    /// </summary>
    [HttpPost("last-dp")]
    [HasPermission("Vouchers.View")]
    public async Task<ActionResult<IReadOnlyList<LastDpPriceDto>>> GetLastDpPrices(
        Guid companyId, QuotationItemsRequest request, CancellationToken ct)
        => Ok(await Mediator.Send(new GetLastDpPricesQuery(companyId, request.StockItemIds), ct));

    /// <summary>
    /// Takes the same body as last-dp, but also passes the customer ledger id on to the query, or
    /// null when the body leaves it out (the record's default).
    /// </summary>
    [HttpPost("last-sales")]
    [HasPermission("Vouchers.View")]
    public async Task<ActionResult<IReadOnlyList<LastSaleRateDto>>> GetLastSaleRates(
        Guid companyId, QuotationItemsRequest request, CancellationToken ct)
        => Ok(await Mediator.Send(new GetLastSaleRatesQuery(companyId, request.StockItemIds, request.CustomerLedgerId), ct));

    /// <summary>
    /// The :guid constraint keeps this route from catching the literal settings and terms segments.
    /// A null answer from the handler becomes 404; anything else is returned with 200.
    /// </summary>
    [HttpGet("{voucherId:guid}")]
    [HasPermission("Vouchers.View")]
    public async Task<ActionResult<QuotationDetailsDto>> GetDetails(Guid companyId, Guid voucherId, CancellationToken ct)
        => await Mediator.Send(new GetQuotationDetailsQuery(companyId, voucherId), ct) is { } d ? Ok(d) : NotFound();

    /// <summary>The first save of a quotation's details (a second one is refused as a conflict).</summary>
    [HttpPost("{voucherId:guid}")]
    [HasPermission("Vouchers.Create")]
    public async Task<ActionResult<QuotationDetailsDto>> CreateDetails(
        Guid companyId, Guid voucherId, SaveQuotationDetailsRequest request, CancellationToken ct)
        => Ok(await Mediator.Send(new SaveQuotationDetailsCommand(companyId, voucherId, request, IsNew: true), ct));

    /// <summary>
    /// Unlike CreateDetails, this action leaves IsNew unset, so the command's own default applies.
    /// It requires Vouchers.Alter rather than Vouchers.Create.
    /// </summary>
    [HttpPut("{voucherId:guid}")]
    [HasPermission("Vouchers.Alter")]
    public async Task<ActionResult<QuotationDetailsDto>> UpdateDetails(
        Guid companyId, Guid voucherId, SaveQuotationDetailsRequest request, CancellationToken ct)
        => Ok(await Mediator.Send(new SaveQuotationDetailsCommand(companyId, voucherId, request), ct));
}

/// <summary>The items (and, for last sales, the customer) whose last rates are asked for.</summary>
public record QuotationItemsRequest(IReadOnlyList<Guid> StockItemIds, Guid? CustomerLedgerId = null);
