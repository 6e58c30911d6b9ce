/*
 * Declares the voucher workflow for a company: paged listing and lookup, create, update, delete,
 * cancel, approve and reject. It also covers invoice edit approval, sales order processing,
 * delivery updates and memorandum regularisation. Edit approval takes either manager credentials
 * or a one-time code: SendEditOtpAsync takes a manager user id, and VerifyEditOtpAsync takes the
 * code for a voucher. The company's edit approval policy is read and set through
 * InvoiceEditApprovalMode.
 */
using BranoRel.Application.Features.Vouchers.Commands;
using ElraTro.Desktop.Client.Models;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Pagination;

namespace ElraTro.Desktop.Client.Apis;

public interface IVouchersApi
{
    /// <summary>
    /// page starts at 1 by default with 50 items per page, and every filter is optional.
    /// </summary>
    Task<PagedList<VoucherListItemDto>> GetVouchersAsync(Guid companyId, DateOnly? fromDate = null, DateOnly? toDate = null, Guid? voucherTypeId = null, int page = 1, int pageSize = 50, VoucherStatus? status = null, string? searchTerm = null, CancellationToken ct = default);
    Task<VoucherDto?> GetByIdAsync(Guid companyId, Guid voucherId, CancellationToken ct = default);
    /// <summary>
    /// Requires a voucherTypeId and completes with a nullable list item rather than a full
    /// VoucherDto.
    /// </summary>
    Task<VoucherListItemDto?> GetLatestAsync(Guid companyId, Guid voucherTypeId, CancellationToken ct = default);
    Task<VoucherDto> CreateAsync(Guid companyId, CreateVoucherCommand command, CancellationToken ct = default);
    Task<VoucherDto> UpdateAsync(Guid companyId, Guid voucherId, UpdateVoucherCommand command, CancellationToken ct = default);
    Task DeleteAsync(Guid companyId, Guid voucherId, CancellationToken ct = default);
    Task<BranoRel.Application.Features.Vouchers.EditApproval.InvoiceEditApprovalStatusDto> GetEditApprovalAsync(Guid companyId, Guid voucherId, CancellationToken ct = default);
    /// <summary>
    /// Takes the manager's login and password as plain strings.
    /// </summary>
    Task<BranoRel.Application.Features.Vouchers.EditApproval.InvoiceEditApprovalStatusDto> ApproveEditByManagerAsync(Guid companyId, Guid voucherId, string managerLogin, string password, CancellationToken ct = default);
    Task<BranoRel.Application.Features.Vouchers.EditApproval.InvoiceEditOtpSentDto> SendEditOtpAsync(Guid companyId, Guid voucherId, Guid managerUserId, CancellationToken ct = default);
    Task<BranoRel.Application.Features.Vouchers.EditApproval.InvoiceEditApprovalStatusDto> VerifyEditOtpAsync(Guid companyId, Guid voucherId, string otp, CancellationToken ct = default);
    Task<BranoRel.Application.Features.Vouchers.EditApproval.InvoiceEditPolicyDto> GetInvoiceEditPolicyAsync(Guid companyId, CancellationToken ct = default);
    Task<BranoRel.Application.Features.Vouchers.EditApproval.InvoiceEditPolicyDto> SetInvoiceEditPolicyAsync(Guid companyId, InvoiceEditApprovalMode mode, CancellationToken ct = default);
    /// <summary>
    /// reason is optional for cancel and reject; ApproveAsync takes none.
    /// </summary>
    Task CancelAsync(Guid companyId, Guid voucherId, string? reason = null, CancellationToken ct = default);
    Task ApproveAsync(Guid companyId, Guid voucherId, CancellationToken ct = default);
    Task RejectAsync(Guid companyId, Guid voucherId, string? reason = null, CancellationToken ct = default);
    Task<IReadOnlyList<PendingSalesOrderDto>> GetPendingSalesOrdersAsync(Guid companyId, CancellationToken ct = default);
    /// <summary>
    /// targetVoucherTypeId is optional here, unlike RegularizeMemorandumVoucherAsync, where the
    /// target type is required.
    /// </summary>
    Task<ProcessSalesOrderResultDto> ProcessSalesOrderAsync(Guid companyId, Guid voucherId, Guid? targetVoucherTypeId = null, CancellationToken ct = default);
    Task UpdateDeliveryAsync(Guid companyId, Guid voucherId, BranoRel.Application.Features.Vouchers.Commands.UpdateVoucherDeliveryCommand command, CancellationToken ct = default);
    Task<VoucherDto> RegularizeMemorandumVoucherAsync(Guid companyId, Guid voucherId, Guid targetVoucherTypeId, CancellationToken ct = default);
}
