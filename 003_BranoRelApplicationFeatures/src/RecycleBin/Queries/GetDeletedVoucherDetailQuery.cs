/*
 * A MediatR request carrying a company id and voucher id, answered with an optional VoucherDto.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Vouchers.Dtos;
using MediatR;

namespace BranoRel.Application.Features.RecycleBin.Queries;
/// <summary>
/// The result type is nullable, so a handler may answer with no voucher.
/// </summary>
public record GetDeletedVoucherDetailQuery(Guid CompanyId, Guid VoucherId) : IRequest<VoucherDto?>, ICompanyScopedRequest;
