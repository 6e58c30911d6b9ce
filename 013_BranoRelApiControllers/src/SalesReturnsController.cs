/*
 * Serves one company's sales-return flow: finding returnable invoices, loading one invoice by id
 * or by number, creating a return or an exchange, and looking up credit references. Reads build
 * MediatR queries from route and query-string values. Writes take a whole command from the request
 * and send it only after its CompanyId matches the route. Successful results come back as 200 OK.
 */
using Asp.Versioning;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.Vouchers.Returns;
using BranoRel.Domain.Entities.Accounting;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

/// <summary>
/// Sales Return + Exchange + Credit Reference.
/// </summary>
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}")]
[Authorize]
public class SalesReturnsController : BaseApiController
{
    /// <summary>
    /// Every filter is optional and passed through unchanged. take defaults to 50 when omitted and
    /// is not bounded here. ct needs a default because it follows the optional take.
    /// </summary>
    [HttpGet("sales-returns/invoices")]
    [HasPermission("Vouchers.View")]
    [ProducesResponseType(typeof(List<ReturnableInvoiceDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<List<ReturnableInvoiceDto>>> Invoices(
        Guid companyId, [FromQuery] string? search, [FromQuery] Guid? partyLedgerId,
        [FromQuery] DateOnly? from, [FromQuery] DateOnly? to, [FromQuery] int take = 50,
        CancellationToken ct = default)
    {
        return Ok(await Mediator.Send(
            new GetReturnableInvoicesQuery(companyId, search, partyLedgerId, from, to, take), ct));
    }

    [HttpGet("sales-returns/invoices/{voucherId:guid}")]
    [HasPermission("Vouchers.View")]
    [ProducesResponseType(typeof(InvoiceForReturnDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<InvoiceForReturnDto>> Invoice(Guid companyId, Guid voucherId, CancellationToken ct)
    {
        return Ok(await Mediator.Send(new GetInvoiceForReturnQuery(companyId, voucherId), ct));
    }

    [HttpGet("sales-returns/invoice-by-number")]
    [HasPermission("Vouchers.View")]
    [ProducesResponseType(typeof(InvoiceForReturnDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<InvoiceForReturnDto>> InvoiceByNumber(
        Guid companyId, [FromQuery] string number, CancellationToken ct)
    {
        // Reuses GetInvoiceForReturnQuery with a null voucher id and the number as the third
        // argument, so a lookup by number yields the same InvoiceForReturnDto shape as a lookup by
        // id.
        return Ok(await Mediator.Send(new GetInvoiceForReturnQuery(companyId, null, number), ct));
    }

    [HttpPost("sales-returns")]
    [HasPermission("Vouchers.Create")]
    [ProducesResponseType(typeof(SalesReturnResultDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<SalesReturnResultDto>> Create(
        Guid companyId, CreateSalesReturnFromInvoiceCommand command, CancellationToken ct)
    {
        // The route company decides: if the route names company A and the body names company B,
        // the request ends as 400 Bad Request and nothing is sent to the mediator.
        if (companyId != command.CompanyId)
        {
            return BadRequest("Route companyId does not match request body.");
        }

        return Ok(await Mediator.Send(command, ct));
    }

    /// <summary>
    /// An exchange answers with a CreditReferenceDto rather than a return result, behind the same
    /// route-versus-body company check as Create.
    /// </summary>
    [HttpPost("exchanges")]
    [HasPermission("Vouchers.Create")]
    [ProducesResponseType(typeof(CreditReferenceDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<CreditReferenceDto>> CreateExchange(
        Guid companyId, CreateExchangeCommand command, CancellationToken ct)
    {
        if (companyId != command.CompanyId)
        {
            return BadRequest("Route companyId does not match request body.");
        }

        return Ok(await Mediator.Send(command, ct));
    }

    /// <summary>
    /// Finds a single credit reference from a kind and a number. Unlike in Open, kind is not
    /// nullable here.
    /// </summary>
    [HttpGet("credit-references/lookup")]
    [HasPermission("Vouchers.View")]
    [ProducesResponseType(typeof(CreditReferenceDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<CreditReferenceDto>> Lookup(
        Guid companyId, [FromQuery] CreditReferenceKind kind, [FromQuery] string number, CancellationToken ct)
    {
        return Ok(await Mediator.Send(new GetCreditReferenceQuery(companyId, kind, number), ct));
    }

    /// <summary>
    /// Lists open credit references. Any filter left out of the query string arrives as null in
    /// GetOpenCreditReferencesQuery.
    /// </summary>
    [HttpGet("credit-references")]
    [HasPermission("Vouchers.View")]
    [ProducesResponseType(typeof(List<CreditReferenceDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<List<CreditReferenceDto>>> Open(
        Guid companyId, [FromQuery] CreditReferenceKind? kind,
        [FromQuery] Guid? partyLedgerId, [FromQuery] string? search, CancellationToken ct)
    {
        return Ok(await Mediator.Send(
            new GetOpenCreditReferencesQuery(companyId, kind, partyLedgerId, search), ct));
    }
}
