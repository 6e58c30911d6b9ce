/*
 * Exposes one company's voucher operations as versioned HTTP endpoints. Each action turns route,
 * query and body values into a MediatR request, awaits its handler and maps the outcome to a
 * status code. Besides reading, creating, altering, approving and deleting vouchers, it covers
 * sales-order processing and its credit setting, invoice edit approval by manager login or OTP,
 * the company's edit policy, and producing, recording and cancelling e-invoices and e-way bills,
 * either as JSON or through the GSP. The controller keeps no state of its own; every action passes
 * companyId from the route and the request's CancellationToken into the send.
 */
using Asp.Versioning;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.Compliance.Commands;
using BranoRel.Application.Features.PartyPortal.Commands;
using BranoRel.Application.Features.PartyPortal.Dtos;
using BranoRel.Application.Features.PartyPortal.Queries;
using MediatR;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Application.Features.Vouchers.EditApproval;
using BranoRel.Application.Features.Vouchers.Queries;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Pagination;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

/// <summary>
/// The guid constraint on companyId means a segment that is not a GUID matches no action here. The
/// apiVersion segment is part of every route, which is why Create supplies a version when it builds
/// a link.
/// </summary>
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/vouchers")]
[Authorize]
public class VouchersController : BaseApiController
{
    /// <summary>
    /// All filters are optional query values and reach the handler unchanged, nulls included.
    /// PaginationRequest is bound from the query string as one object, so its properties arrive as
    /// separate query keys beside the filters.
    /// </summary>
    [HttpGet]
    [HasPermission("Vouchers.View")]
    [ProducesResponseType(typeof(PagedList<VoucherListItemDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<PagedList<VoucherListItemDto>>> GetAll(
        Guid companyId,
        [FromQuery] DateOnly? fromDate,
        [FromQuery] DateOnly? toDate,
        [FromQuery] Guid? voucherTypeId,
        [FromQuery] PaginationRequest pagination,
        [FromQuery] VoucherStatus? status,
        CancellationToken ct)
    {
        var result = await Mediator.Send(new GetVouchersQuery(companyId, fromDate, toDate, voucherTypeId, pagination, status), ct);
        return Ok(result);
    }

    /// <summary>
    /// A null result becomes 204 rather than 404, so a caller asking for the latest voucher,
    /// optionally of one type, can tell "none yet" from an error by status code alone.
    /// </summary>
    [HttpGet("last")]
    [HasPermission("Vouchers.View")]
    [ProducesResponseType(typeof(VoucherDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public async Task<ActionResult<VoucherDto>> GetLast(
        Guid companyId,
        [FromQuery] Guid? voucherTypeId,
        CancellationToken ct)
    {
        var voucher = await Mediator.Send(new GetLastVoucherQuery(companyId, voucherTypeId), ct);
        return voucher is null ? NoContent() : Ok(voucher);
    }

    /// <summary>
    /// The handler's result is returned as-is, with no null check here, unlike GetLast. How an
    /// unknown voucherId is reported is decided by the handler, not by this action.
    /// </summary>
    [HttpGet("{voucherId:guid}")]
    [HasPermission("Vouchers.View")]
    [ProducesResponseType(typeof(VoucherDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<VoucherDto>> GetById(
        Guid companyId,
        Guid voucherId,
        CancellationToken ct)
    {
        var voucher = await Mediator.Send(new GetVoucherByIdQuery(companyId, voucherId), ct);
        return Ok(voucher);
    }

    [HttpPost]
    [HasPermission("Vouchers.Create")]
    [ProducesResponseType(typeof(VoucherDto), StatusCodes.Status201Created)]
    public async Task<ActionResult<VoucherDto>> Create(Guid companyId, CreateVoucherCommand command, CancellationToken ct)
    {
        // The body carries its own CompanyId, so it is compared with the route value first. A
        // request routed to company A whose body names company B gets 400 before any handler runs.
        if (companyId != command.CompanyId)
            return BadRequest("Route companyId does not match request body.");

        // Never trust the client for the creating user.
        command = command with { CreatedByUserId = null };

        var result = await Mediator.Send(command, ct);
        // Produces 201 with a Location header built from GetById's route. Version is passed
        // explicitly alongside companyId and the new voucher's Id so the generated link fills the
        // 1.0 route segment.
        return CreatedAtAction(nameof(GetById), new { companyId, voucherId = result.Id, version = "1.0" }, result);
    }

    /// <summary>
    /// Only Reason from the body reaches the command; company and voucher come from the route. The
    /// same CancelVoucherRequest shape is reused by Reject, CancelEInvoice and CancelEWayBill.
    /// </summary>
    [HttpPost("{voucherId:guid}/cancel")]
    [HasPermission("Vouchers.Alter")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public async Task<IActionResult> Cancel(
        Guid companyId,
        Guid voucherId,
        CancelVoucherRequest request,
        CancellationToken ct)
    {
        await Mediator.Send(new CancelVoucherCommand(companyId, voucherId, request.Reason), ct);
        return NoContent();
    }

    /// <summary>
    /// Approve and Reject share the Vouchers.Approve permission, whereas Cancel needs only
    /// Vouchers.Alter.
    /// </summary>
    [HttpPost("{voucherId:guid}/approve")]
    [HasPermission("Vouchers.Approve")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public async Task<IActionResult> Approve(Guid companyId, Guid voucherId, CancellationToken ct)
    {
        await Mediator.Send(new ApproveVoucherCommand(companyId, voucherId), ct);
        return NoContent();
    }

    /// <summary>
    /// The rejection reason travels in a CancelVoucherRequest, and only its Reason is forwarded.
    /// </summary>
    [HttpPost("{voucherId:guid}/reject")]
    [HasPermission("Vouchers.Approve")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public async Task<IActionResult> Reject(Guid companyId, Guid voucherId, CancelVoucherRequest request, CancellationToken ct)
    {
        await Mediator.Send(new RejectVoucherCommand(companyId, voucherId, request.Reason), ct);
        return NoContent();
    }

    [HttpPut("{voucherId:guid}")]
    [HasPermission("Vouchers.Alter")]
    [ProducesResponseType(typeof(VoucherDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<VoucherDto>> Update(
        Guid companyId,
        Guid voucherId,
        UpdateVoucherCommand command,
        CancellationToken ct)
    {
        // Both route ids must equal those in the body, and either mismatch gives 400. Unlike
        // Create, the body command is forwarded without changing any of its fields.
        if (companyId != command.CompanyId || voucherId != command.VoucherId)
            return BadRequest("Route parameters do not match request body.");

        var result = await Mediator.Send(command, ct);
        return Ok(result);
    }

    [HttpPut("{voucherId:guid}/delivery")]
    [HasPermission("Vouchers.Alter")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public async Task<IActionResult> UpdateDelivery(
        Guid companyId,
        Guid voucherId,
        UpdateVoucherDeliveryCommand command,
        CancellationToken ct)
    {
        // Same id check as Update, but the action answers 204 with no body, so a caller that wants
        // the changed voucher must fetch it through GetById.
        if (companyId != command.CompanyId || voucherId != command.VoucherId)
            return BadRequest("Route parameters do not match request body.");

        await Mediator.Send(command, ct);
        return NoContent();
    }

    /// <summary>
    /// Deleting has its own Vouchers.Delete permission, separate from the Alter permission used by
    /// the other changes.
    /// </summary>
    [HttpDelete("{voucherId:guid}")]
    [HasPermission("Vouchers.Delete")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public async Task<IActionResult> Delete(Guid companyId, Guid voucherId, CancellationToken ct)
    {
        await Mediator.Send(new DeleteVoucherCommand(companyId, voucherId), ct);
        return NoContent();
    }

    /// <summary>
    /// The body is bound explicitly with FromBody, and only its TargetVoucherTypeId is forwarded
    /// with the route ids. The handler's VoucherDto is returned with 200.
    /// </summary>
    [HttpPost("{voucherId:guid}/regularize")]
    [HasPermission("Vouchers.Alter")]
    [ProducesResponseType(typeof(VoucherDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<VoucherDto>> Regularize(
        Guid companyId,
        Guid voucherId,
        [FromBody] RegularizeMemorandumVoucherRequest request,
        CancellationToken ct)
    {
        var result = await Mediator.Send(
            new RegularizeMemorandumVoucherCommand(companyId, voucherId, request.TargetVoucherTypeId),
            ct);
        return Ok(result);
    }

    /// <summary>
    /// No filter other than the company is taken, and the result is a plain read-only list, not a
    /// PagedList as in GetAll.
    /// </summary>
    [HttpGet("pending-sales-orders")]
    [HasPermission("Vouchers.View")]
    [ProducesResponseType(typeof(IReadOnlyList<PendingSalesOrderDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<IReadOnlyList<PendingSalesOrderDto>>> GetPendingSalesOrders(
        Guid companyId,
        CancellationToken ct)
    {
        var result = await Mediator.Send(new GetPendingSalesOrdersQuery(companyId), ct);
        return Ok(result);
    }

    /// <summary>
    /// The body is declared nullable, which lets an empty body bind as null;
    /// request?.TargetVoucherTypeId then passes null to the command, as does a body without that
    /// value. This action is gated by Vouchers.Create rather than Alter.
    /// </summary>
    [HttpPost("{voucherId:guid}/process-sales-order")]
    [HasPermission("Vouchers.Create")]
    [ProducesResponseType(typeof(ProcessSalesOrderResultDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<ProcessSalesOrderResultDto>> ProcessSalesOrder(
        Guid companyId,
        Guid voucherId,
        [FromBody] ProcessSalesOrderRequest? request,
        CancellationToken ct)
    {
        var result = await Mediator.Send(
            new ProcessSalesOrderCommand(companyId, voucherId, request?.TargetVoucherTypeId),
            ct);
        return Ok(result);
    }

    /// <summary>
    /// Returns the enforcement toggle for sales order processing.
    /// </summary>
    [HttpGet("sales-order-settings")]
    [HasPermission("Vouchers.View")]
    [ProducesResponseType(typeof(PartyOrderSettingDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<PartyOrderSettingDto>> GetSalesOrderSettings(
        Guid companyId,
        CancellationToken ct)
    {
        var result = await Mediator.Send(new GetPartyOrderSettingQuery(companyId), ct);
        return Ok(result);
    }

    /// <summary>
    /// Only StrictCreditLimitEnforcement is taken from the body. Reading the setting needs View but
    /// changing it needs Alter, and the handler's resulting setting is returned so the caller need
    /// not read it again.
    /// </summary>
    [HttpPut("sales-order-settings")]
    [HasPermission("Vouchers.Alter")]
    [ProducesResponseType(typeof(PartyOrderSettingDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<PartyOrderSettingDto>> UpdateSalesOrderSettings(
        Guid companyId,
        UpdatePartyOrderSettingRequest request,
        CancellationToken ct)
    {
        var result = await Mediator.Send(
            new UpdatePartyOrderSettingCommand(companyId, request.StrictCreditLimitEnforcement),
            ct);
        return Ok(result);
    }

    // -------------------------------------------------------------------
    // Invoice edit approval.
    // -------------------------------------------------------------------

    /// <summary>
    /// Returns the edit-approval status for a voucher.
    /// </summary>
    [HttpGet("{voucherId:guid}/edit-approval")]
    [HasPermission("Vouchers.View")]
    [ProducesResponseType(typeof(InvoiceEditApprovalStatusDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<InvoiceEditApprovalStatusDto>> GetEditApproval(
        Guid companyId,
        Guid voucherId,
        CancellationToken ct)
    {
        var result = await Mediator.Send(new GetInvoiceEditApprovalStatusQuery(companyId, voucherId), ct);
        return Ok(result);
    }

    /// <summary>
    /// Every edit-approval action, including the approving ones, needs only Vouchers.View. Here the
    /// approval rests on the manager login and password in the body, which are forwarded unchanged
    /// to the command.
    /// </summary>
    [HttpPost("{voucherId:guid}/edit-approval/manager")]
    [HasPermission("Vouchers.View")]
    [ProducesResponseType(typeof(InvoiceEditApprovalStatusDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<InvoiceEditApprovalStatusDto>> ApproveEditByManager(
        Guid companyId,
        Guid voucherId,
        ManagerApprovalRequest request,
        CancellationToken ct)
    {
        var result = await Mediator.Send(
            new ApproveInvoiceEditByManagerCommand(companyId, voucherId, request.ManagerLogin, request.Password),
            ct);
        return Ok(result);
    }

    /// <summary>
    /// Only the chosen ManagerUserId goes to the command with the route ids. The response is an
    /// OTP-sent DTO rather than the approval status the other edit-approval actions return.
    /// </summary>
    [HttpPost("{voucherId:guid}/edit-approval/otp")]
    [HasPermission("Vouchers.View")]
    [ProducesResponseType(typeof(InvoiceEditOtpSentDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<InvoiceEditOtpSentDto>> SendEditOtp(
        Guid companyId,
        Guid voucherId,
        SendEditOtpRequest request,
        CancellationToken ct)
    {
        var result = await Mediator.Send(
            new SendInvoiceEditOtpCommand(companyId, voucherId, request.ManagerUserId),
            ct);
        return Ok(result);
    }

    /// <summary>
    /// Nothing is held in this controller between SendEditOtp and this call. The command carries
    /// only company, voucher and the Otp from the body, and the resulting approval status is
    /// returned.
    /// </summary>
    [HttpPost("{voucherId:guid}/edit-approval/otp/verify")]
    [HasPermission("Vouchers.View")]
    [ProducesResponseType(typeof(InvoiceEditApprovalStatusDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<InvoiceEditApprovalStatusDto>> VerifyEditOtp(
        Guid companyId,
        Guid voucherId,
        VerifyEditOtpRequest request,
        CancellationToken ct)
    {
        var result = await Mediator.Send(new VerifyInvoiceEditOtpCommand(companyId, voucherId, request.Otp), ct);
        return Ok(result);
    }

    /// <summary>
    /// Reading the policy needs Vouchers.View, while SetInvoiceEditPolicy below needs
    /// Companies.Manage.
    /// </summary>
    [HttpGet("invoice-edit-policy")]
    [HasPermission("Vouchers.View")]
    [ProducesResponseType(typeof(InvoiceEditPolicyDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<InvoiceEditPolicyDto>> GetInvoiceEditPolicy(
        Guid companyId,
        CancellationToken ct)
    {
        var result = await Mediator.Send(new GetInvoiceEditPolicyQuery(companyId), ct);
        return Ok(result);
    }

    /// <summary>
    /// Only Mode is taken from the body. This is the one action in the controller gated by a
    /// company-level permission rather than a voucher permission.
    /// </summary>
    [HttpPut("invoice-edit-policy")]
    [HasPermission("Companies.Manage")]
    [ProducesResponseType(typeof(InvoiceEditPolicyDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<InvoiceEditPolicyDto>> SetInvoiceEditPolicy(
        Guid companyId,
        SetInvoiceEditPolicyRequest request,
        CancellationToken ct)
    {
        var result = await Mediator.Send(new SetInvoiceEditPolicyCommand(companyId, request.Mode), ct);
        return Ok(result);
    }

    /// <summary>
    /// A plain GET with only route ids; the handler's EInvoiceDto is returned with 200.
    /// </summary>
    [HttpGet("{voucherId:guid}/e-invoice-json")]
    [HasPermission("Vouchers.View")]
    [ProducesResponseType(typeof(EInvoiceDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<EInvoiceDto>> EInvoiceJson(Guid companyId, Guid voucherId, CancellationToken ct)
    {
        var dto = await Mediator.Send(new GetEInvoiceJsonQuery(companyId, voucherId), ct);
        return Ok(dto);
    }

    /// <summary>
    /// Uses POST because the transport details for the e-way bill arrive in the body. It is still
    /// gated by View, like the e-invoice JSON read above.
    /// </summary>
    [HttpPost("{voucherId:guid}/e-way-bill-json")]
    [HasPermission("Vouchers.View")]
    [ProducesResponseType(typeof(EWayBillDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<EWayBillDto>> EWayBillJson(
        Guid companyId,
        Guid voucherId,
        EWayBillTransportDetails transport,
        CancellationToken ct)
    {
        var dto = await Mediator.Send(new GenerateEWayBillJsonCommand(companyId, voucherId, transport), ct);
        return Ok(dto);
    }

    /// <summary>
    /// Records an IRN, acknowledgement and QR code obtained for the voucher.
    /// </summary>
    [HttpPost("{voucherId:guid}/e-invoice/acknowledge")]
    [HasPermission("Vouchers.Alter")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public async Task<IActionResult> AcknowledgeEInvoice(
        Guid companyId,
        Guid voucherId,
        MarkEInvoiceAcknowledgedRequest request,
        CancellationToken ct)
    {
        // The four IRN values from the body are passed to the command in the same order as they
        // are read, after company and voucher.
        await Mediator.Send(
            new MarkEInvoiceAcknowledgedCommand(
                companyId, voucherId, request.Irn, request.IrnAckNo, request.IrnAckDate, request.IrnQrCode),
            ct);
        return NoContent();
    }

    /// <summary>
    /// Records a cancellation with a free-text Reason. CancelEInvoiceViaGsp instead takes a reason
    /// code and remarks.
    /// </summary>
    [HttpPost("{voucherId:guid}/e-invoice/cancel")]
    [HasPermission("Vouchers.Alter")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public async Task<IActionResult> CancelEInvoice(
        Guid companyId,
        Guid voucherId,
        CancelVoucherRequest request,
        CancellationToken ct)
    {
        await Mediator.Send(new CancelEInvoiceRecordCommand(companyId, voucherId, request.Reason), ct);
        return NoContent();
    }

    /// <summary>
    /// Generates an e-invoice for the voucher via the configured GSP.
    /// </summary>
    [HttpPost("{voucherId:guid}/e-invoice/generate-via-gsp")]
    [HasPermission("Vouchers.Alter")]
    [ProducesResponseType(typeof(EInvoiceGspResultDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<EInvoiceGspResultDto>> GenerateEInvoiceViaGsp(
        Guid companyId,
        Guid voucherId,
        CancellationToken ct)
    {
        // No body is read; the command receives only the two route ids, and the handler's GSP
        // result is returned with 200.
        var result = await Mediator.Send(new GenerateEInvoiceViaGspCommand(companyId, voucherId), ct);
        return Ok(result);
    }

    /// <summary>
    /// Cancels an IRN via the GSP.
    /// </summary>
    [HttpPost("{voucherId:guid}/e-invoice/cancel-via-gsp")]
    [HasPermission("Vouchers.Alter")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public async Task<IActionResult> CancelEInvoiceViaGsp(
        Guid companyId,
        Guid voucherId,
        CancelEInvoiceViaGspRequest request,
        CancellationToken ct)
    {
        // The cancel reason code and remarks from the body pass through unchanged, beside the
        // route ids.
        await Mediator.Send(
            new CancelEInvoiceViaGspCommand(companyId, voucherId, request.CancelReasonCode, request.Remarks),
            ct);
        return NoContent();
    }

    /// <summary>
    /// voucherId is part of the route template but is bound to no parameter. The e-way bill is
    /// identified by companyId and recordId only, so the voucher segment must match the route yet
    /// is not passed on.
    /// </summary>
    [HttpPost("{voucherId:guid}/e-way-bill/{recordId:guid}/acknowledge")]
    [HasPermission("Vouchers.Alter")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public async Task<IActionResult> AcknowledgeEWayBill(
        Guid companyId,
        Guid recordId,
        MarkEWayBillAcknowledgedRequest request,
        CancellationToken ct)
    {
        // EwbNumber, EwbDate and ValidUpto from the body are forwarded in that order after the
        // company and record ids.
        await Mediator.Send(
            new MarkEWayBillAcknowledgedCommand(companyId, recordId, request.EwbNumber, request.EwbDate, request.ValidUpto),
            ct);
        return NoContent();
    }

    /// <summary>
    /// As with the acknowledgement, only recordId and companyId from the route reach the command,
    /// together with the body's Reason.
    /// </summary>
    [HttpPost("{voucherId:guid}/e-way-bill/{recordId:guid}/cancel")]
    [HasPermission("Vouchers.Alter")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public async Task<IActionResult> CancelEWayBill(
        Guid companyId,
        Guid recordId,
        CancelVoucherRequest request,
        CancellationToken ct)
    {
        await Mediator.Send(new CancelEWayBillRecordCommand(companyId, recordId, request.Reason), ct);
        return NoContent();
    }

    /// <summary>Generates an e-way bill via the configured GSP.</summary>
    [HttpPost("{voucherId:guid}/e-way-bill/generate-via-gsp")]
    [HasPermission("Vouchers.Alter")]
    [ProducesResponseType(typeof(GspEWayBillResultDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<GspEWayBillResultDto>> GenerateEWayBillViaGsp(
        Guid companyId,
        Guid voucherId,
        EWayBillTransportDetails transport,
        CancellationToken ct)
    {
        // Takes the same transport shape as EWayBillJson, but the command goes through the GSP and
        // answers with its result DTO.
        var result = await Mediator.Send(
            new GenerateEWayBillViaGspCommand(companyId, voucherId, transport), ct);
        return Ok(result);
    }

    /// <summary>
    /// Cancels an e-way bill via the GSP.
    /// </summary>
    [HttpPost("{voucherId:guid}/e-way-bill/{recordId:guid}/cancel-via-gsp")]
    [HasPermission("Vouchers.Alter")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public async Task<IActionResult> CancelEWayBillViaGsp(
        Guid companyId,
        Guid recordId,
        CancelEWayBillViaGspRequest request,
        CancellationToken ct)
    {
        // Like the other record-level e-way bill actions, recordId rather than voucherId names the
        // bill. The reason code and remarks are forwarded unchanged.
        await Mediator.Send(
            new CancelEWayBillViaGspCommand(companyId, recordId, request.CancelReasonCode, request.Remarks),
            ct);
        return NoContent();
    }
}
