/*
 * Defines a MediatR request for one page of voucher list items for a company, optionally filtered
 * by date range, voucher type and status.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Pagination;
using MediatR;

namespace BranoRel.Application.Features.Vouchers.Queries;

/// <summary>
/// Status alone has a default, so callers may omit it.
/// </summary>
public record GetVouchersQuery(
    Guid CompanyId,
    DateOnly? FromDate,
    DateOnly? ToDate,
    Guid? VoucherTypeId,
    PaginationRequest Pagination,
    VoucherStatus? Status = null) : IRequest<PagedList<VoucherListItemDto>>, ICompanyScopedRequest;
