/*
 * Exposes HTTP endpoints for a sales voucher's e-invoice and e-way bill: recording
 * acknowledgements, cancelling through the GSP, and producing the HSN digest and JSON payload.
 * Each action packs route and body values into a command and sends it through MediatR. It then
 * maps the result's Success flag to a status code, returning the whole result as the 400 body on
 * failure. All endpoints need an authenticated caller, and the four mark and cancel endpoints also
 * need Vouchers.Alter. The two generation endpoints take the company from the tenant context, not
 * the request.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.EInvoice;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

/// <summary>
/// Irn is the only required field; the acknowledgement number, date and QR code may be null and are
/// passed on unchanged.
/// </summary>
public record MarkEInvoiceAcknowledgedRequest(string Irn, string? IrnAckNo, DateOnly? IrnAckDate, string? IrnQrCode);
public record MarkEWayBillAcknowledgedRequest(string EwbNumber, DateOnly EwbDate, DateOnly? ValidUpto);
public record CancelEInvoiceViaGspRequest(string CancelReasonCode, string? Remarks);
/// <summary>
/// The cancel reason code is an int here but a string in the e-invoice cancel request, so clients
/// must send different JSON types for the two.
/// </summary>
public record CancelEWayBillViaGspRequest(int CancelReasonCode, string? Remarks);

[ApiController]
[Route("api/sales/e-invoice")]
[Authorize]
public class EInvoiceController : ControllerBase
{
    private readonly IMediator _mediator;
    private readonly ICurrentTenantContext _tenantContext;

    public EInvoiceController(IMediator mediator, ICurrentTenantContext tenantContext)
    {
        _mediator = mediator;
        _tenantContext = tenantContext;
    }

    [HttpPost("{voucherHeadId:guid}/mark-acknowledged")]
    [HasPermission("Vouchers.Alter")]
    public async Task<IActionResult> MarkAcknowledged(Guid voucherHeadId, [FromBody] MarkEInvoiceAcknowledgedRequest request, CancellationToken cancellationToken)
    {
        var result = await _mediator.Send(
            new MarkEInvoiceAcknowledgedCommand(voucherHeadId, request.Irn, request.IrnAckNo, request.IrnAckDate, request.IrnQrCode),
            cancellationToken);

        // Success yields 204 with no body, so callers must re-read the voucher to see the stored
        // values.
        return result.Success ? NoContent() : BadRequest(result);
    }

    [HttpPost("{voucherHeadId:guid}/generate-hsn-digest")]
    public async Task<IActionResult> GenerateHsnDigest(Guid voucherHeadId, CancellationToken cancellationToken)
    {
        // CompanyId is nullable; if the tenant context has no company, .Value throws before any
        // command is sent.
        var result = await _mediator.Send(
            new GenerateEInvoiceHsnDigestCommand(voucherHeadId, _tenantContext.CompanyId!.Value),
            cancellationToken);

        return result.Success
            ? Ok(new { result.HsnCount, result.ItemCount, result.Data })
            : BadRequest(result);
    }

    [HttpPost("{voucherHeadId:guid}/mark-ewaybill-acknowledged")]
    [HasPermission("Vouchers.Alter")]
    public async Task<IActionResult> MarkEWayBillAcknowledged(Guid voucherHeadId, [FromBody] MarkEWayBillAcknowledgedRequest request, CancellationToken cancellationToken)
    {
        var result = await _mediator.Send(
            new MarkEWayBillAcknowledgedCommand(voucherHeadId, request.EwbNumber, request.EwbDate, request.ValidUpto),
            cancellationToken);

        return result.Success ? NoContent() : BadRequest(result);
    }

    [HttpPost("{voucherHeadId:guid}/cancel-via-gsp")]
    [HasPermission("Vouchers.Alter")]
    public async Task<IActionResult> CancelViaGsp(Guid voucherHeadId, [FromBody] CancelEInvoiceViaGspRequest request, CancellationToken cancellationToken)
    {
        var result = await _mediator.Send(
            new CancelEInvoiceViaGspCommand(voucherHeadId, request.CancelReasonCode, request.Remarks),
            cancellationToken);

        return result.Success ? NoContent() : BadRequest(result);
    }

    [HttpPost("{voucherHeadId:guid}/cancel-ewaybill-via-gsp")]
    [HasPermission("Vouchers.Alter")]
    public async Task<IActionResult> CancelEWayBillViaGsp(Guid voucherHeadId, [FromBody] CancelEWayBillViaGspRequest request, CancellationToken cancellationToken)
    {
        var result = await _mediator.Send(
            new CancelEWayBillViaGspCommand(voucherHeadId, request.CancelReasonCode, request.Remarks),
            cancellationToken);

        return result.Success ? NoContent() : BadRequest(result);
    }

    [HttpGet("{voucherHeadId:guid}/generate-json")]
    public async Task<IActionResult> GenerateJson(Guid voucherHeadId, CancellationToken cancellationToken)
    {
        // Same tenant rule as the HSN digest, but exposed as GET and returning only the payload.
        var result = await _mediator.Send(
            new GenerateEInvoiceJsonCommand(voucherHeadId, _tenantContext.CompanyId!.Value),
            cancellationToken);

        return result.Success ? Ok(result.JsonPayload) : BadRequest(result);
    }
}
